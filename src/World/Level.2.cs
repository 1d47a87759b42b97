/*
 * Holds a level's tile grid, per-tile floor heights, and lists of doors, keys, lights, monsters,
 * pickups and elevators. World X/Z positions map to tiles by floored division by TileSize, and
 * tiles outside the grid read as Solid with floor 0. Movement, sight and raycasts build on
 * IsBlocked and FloorAt and refuse any crossing whose floor change exceeds MaxStep. BuildMesh must
 * run before DrawStatic or DrawExit, and Dispose releases the meshes it made.
 */
using System;
using OpenTK.Mathematics;
using FPS2.Engine;
using FPS2.Monsters;
using System.Collections.Generic;

namespace FPS2.World;

public sealed class Level
{
    public const float TileSize = 4f;
    public const float CeilHeight = 4.2f;
    /// <summary>
    /// Movement, sight and wall meshing all treat a floor change above this as a wall, so a rise of
    /// 1.2 can be walked but a drop of 2.0 cannot.
    /// </summary>
    public const float MaxStep = 1.6f; // max floor change walkable / eye-line blocked
    public const float MaxStairRise = 0.8f;

    public readonly int Width, Height;
    private readonly Tile[,] _grid;
    private readonly float[,] _floorH;  // floor height per tile (multi-level rooms)

    public Vector3 SpawnPos;
    public float SpawnYaw;
    public Vector2i ExitTile;
    public Vector3 ExitPos;
    public Vector3 Palette;
    public bool PlayerInvisible;
    public Vector3 WallColor;

    public readonly List<Door> Doors = new();
    public readonly List<KeyPickup> Keys = new();
    public readonly List<Light> Lights = new();
    public readonly List<Monster> Monsters = new();
    public readonly List<Pickup> Pickups = new();
    public readonly List<Elevator> Elevators = new();
    /// <summary>
    /// RequestSpawn appends monsters here rather than to Monsters.
    /// </summary>
    public readonly List<Monster> PendingSpawns = new();

    public Level(int width, int height)
    {
        Width = width; Height = height;
        _grid = new Tile[width, height];
        _floorH = new float[width, height];
    }

    public Tile this[int x, int z]
    {
        // Because out-of-range reads return Solid, the grid edge acts as a wall. The setter has no
        // bounds check and throws for outside coordinates.
        get => (x >= 0 && z >= 0 && x < Width && z < Height) ? _grid[x, z] : Tile.Solid;
        set => _grid[x, z] = value;
    }

    public float FloorHeightTile(int x, int z) =>
        (x >= 0 && z >= 0 && x < Width && z < Height) ? _floorH[x, z] : 0f;
    public void SetFloorHeight(int x, int z, float h)
    {
        if (x >= 0 && z >= 0 && x < Width && z < Height) _floorH[x, z] = h;
    }
    /// <summary>
    /// Flooring instead of truncating keeps negative positions off tile 0: wx = -1 gives -0.25,
    /// which floors to tile -1, an out-of-range tile with floor 0.
    /// </summary>
    public float FloorAt(float wx, float wz) =>
        FloorHeightTile((int)MathF.Floor(wx / TileSize), (int)MathF.Floor(wz / TileSize));
    /// <summary>
    /// For tile (2,3) this is X 10, Z 14, with Y at that tile's floor.
    /// </summary>
    public Vector3 TileCenter(int x, int z) =>
        new((x + 0.5f) * TileSize, FloorHeightTile(x, z), (z + 0.5f) * TileSize);
    public Vector2i TileOf(Vector3 world) =>
        new((int)MathF.Floor(world.X / TileSize), (int)MathF.Floor(world.Z / TileSize));

    public void RequestSpawn(Monster m) => PendingSpawns.Add(m);
    public Door DoorAt(int x, int z) =>
        Doors.Find(d => d.TileX == x && d.TileZ == z);
    public Elevator ShaftAt(int x, int z) =>
        Elevators.Find(e => e.TileX == x && e.TileZ == z);

    /// Tiles joined by a kit lift (high room <-> lift shaft) cross each other's
    /// level seam, so pathfinding must treat them as adjacent.
    public bool IsLiftLink(int ax, int az, int bx, int bz)
    {
        foreach (var e in Elevators)
        {
            bool fromHigh = ax == e.TileX && az == e.TileZ;
            bool toHigh = bx == e.TileX && bz == e.TileZ;
            // An elevator counts only when exactly one of the two tiles is its shaft. The other
            // tile must then be its RoomL or FarL tile, so the argument order does not matter.
            if (fromHigh == toHigh) continue;
            int rx = fromHigh ? bx : ax, rz = fromHigh ? bz : az;
            if ((rx == e.RoomLX && rz == e.RoomLZ) || (rx == e.FarLX && rz == e.FarLZ))
                return true;
        }
        return false;
    }

    public bool IsBlocked(float wx, float wz)
    {
        int tx = (int)MathF.Floor(wx / TileSize), tz = (int)MathF.Floor(wz / TileSize);
        if (this[tx, tz] == Tile.Solid) return true;
        var door = DoorAt(tx, tz);
        // A door tile stops movement only while the door reports IsBlocking.
        return door != null && door.IsBlocking;
    }

    // Line steps, floor changes above MaxStep cannot be seen over.
    public bool BlocksSight(float ax, float az, float bx, float bz)
    {
        // Only the destination point is tested for walls, and the start point is used only for its
        // floor height.
        return IsBlocked(bx, bz) || MathF.Abs(FloorAt(bx, bz) - FloorAt(ax, az)) > MaxStep;
    }

    // Move per axis, but do not cross a floor change of more than MaxStep.
    public Vector3 MoveWithCollision(Vector3 pos, Vector3 delta, float radius)
    {
        Vector3 p = pos;
        float fromFloor = FloorAt(pos.X, pos.Z);
        float nx = pos.X + delta.X;
        // X and Z are resolved separately, so a blocked axis still lets the body slide along the
        // other one. The floor probe sits one radius ahead in the direction of motion. For
        // example, with X = 3.5, r = 0.5 and dX = +0.2, the probe lands at 4.2, which is tile 1.
        if (!Blocked(nx, pos.Z, radius) &&
            MathF.Abs(FloorAt(nx + MathF.Sign(delta.X) * radius, pos.Z) - fromFloor) <= MaxStep)
            p.X = nx;
        // The Z pass compares against the floor under the already-updated X.
        float fromFloor2 = FloorAt(p.X, pos.Z);
        float nz = pos.Z + delta.Z;
        if (!Blocked(p.X, nz, radius) &&
            MathF.Abs(FloorAt(p.X, nz + MathF.Sign(delta.Z) * radius) - fromFloor2) <= MaxStep)
            p.Z = nz;
        return p;
    }

    public Vector3 Raycast(Vector3 origin, Vector3 dir, float maxDist, out bool hit)
    {
        Vector3 flat = new Vector3(dir.X, 0, dir.Z);
        // A straight vertical ray has no horizontal march and reports no hit.
        if (flat.LengthSquared < 1e-6f) { hit = false; return origin + dir * maxDist; }
        flat = Vector3.Normalize(flat);
        // The march takes 0.1-unit steps on the XZ plane with Y held at origin.Y. A hit returns
        // the midpoint of the last step, which lies within 0.05 of the boundary.
        float step = 0.1f, t = 0f;
        Vector3 p = origin;
        while (t < maxDist)
        {
            Vector3 prev = p;
            p += flat * step; t += step;
            if (BlocksSight(prev.X, prev.Z, p.X, p.Z)) { hit = true; return p - flat * step * 0.5f; }
        }
        hit = false; return origin + dir * maxDist;
    }

    /// <summary>
    /// Tests the four corners of a square of half-size r around the point.
    /// </summary>
    private bool Blocked(float x, float z, float r) =>
        IsBlocked(x - r, z - r) || IsBlocked(x + r, z - r) ||
        IsBlocked(x - r, z + r) || IsBlocked(x + r, z + r);

    private Mesh? _mesh, _exitMesh;

    public void BuildMesh()
    {
        var mb = new MeshBuilder();
        float ch = CeilHeight;
        // Neutral grey base colours; the level's Palette only tints them slightly.
        Vector3 floorCol = Vector3.Lerp(new Vector3(0.36f, 0.36f, 0.38f), Palette, 0.06f);
        Vector3 ceilCol = Vector3.Lerp(new Vector3(0.24f, 0.24f, 0.26f), Palette, 0.05f);
        Vector3 wallCol = Vector3.Lerp(new Vector3(0.55f, 0.55f, 0.57f), Palette, 0.08f);
        Vector3 stepCol = Vector3.Lerp(floorCol, wallCol, 0.5f);
        WallColor = wallCol;
        for (int x = 0; x < Width; x++)
        for (int z = 0; z < Height; z++)
        {
            if (this[x, z] != Tile.Floor) continue;
            var lift = ShaftAt(x, z);
            // A shaft tile spans the lift's full travel. With MinY 0 and MaxY 4, its ceiling is at
            // 8.2.
            float fh = lift != null ? lift.MinY : _floorH[x, z];
            float hh = (lift != null ? lift.MaxY : fh) + ch;
            float x0 = x * TileSize, x1 = x0 + TileSize;
            float z0 = z * TileSize, z1 = z0 + TileSize;
            // The floor quad faces a point above this center, the ceiling quad a point below it.
            var center = new Vector3((x0 + x1) * 0.5f, fh + ch * 0.5f, (z0 + z1) * 0.5f);
            if (lift == null)
                mb.AddQuadFacing(new Vector3(x0, fh, z0), new Vector3(x1, fh, z0), new Vector3(x1, fh, z1), new Vector3(x0, fh, z1),
                          center + Vector3.UnitY, floorCol, 2f);
            // A lift shaft gets no floor; its ceiling sits above the lift's top stop.
            mb.AddQuadFacing(new Vector3(x0, hh, z0), new Vector3(x1, hh, z0), new Vector3(x1, hh, z1), new Vector3(x0, hh, z1),
                          center - Vector3.UnitY, ceilCol, 2f);
            bool shaft = lift != null;
            // Each call gets the neighbour offset and the edge's two corners at Y 0, and AddEdge
            // lifts them to wall heights.
            AddEdge(mb, x, z, -1, 0, new Vector3(x0, 0, z0), new Vector3(x0, 0, z1), fh, hh, center, wallCol, stepCol, shaft);
            AddEdge(mb, x, z, 1, 0, new Vector3(x1, 0, z0), new Vector3(x1, 0, z1), fh, hh, center, wallCol, stepCol, shaft);
            AddEdge(mb, x, z, 0, -1, new Vector3(x0, 0, z0), new Vector3(x1, 0, z0), fh, hh, center, wallCol, stepCol, shaft);
            AddEdge(mb, x, z, 0, 1, new Vector3(x0, 0, z1), new Vector3(x1, 0, z1), fh, hh, center, wallCol, stepCol, shaft);
        }
        _mesh = mb.Build();

        var eb = new MeshBuilder();
        var ec = TileCenter(ExitTile.X, ExitTile.Y);
        // The exit pad is a 2.8-square slab, 0.33 high, lying just above the exit tile's floor.
        // ExitTile.Y serves as the Z index.
        eb.AddBox(new Vector3(ec.X - 1.4f, ec.Y + 0.02f, ec.Z - 1.4f),
                  new Vector3(ec.X + 1.4f, ec.Y + 0.35f, ec.Z + 1.4f),
                  new Vector3(0.2f, 1.0f, 0.4f), 1f);
        _exitMesh = eb.Build();
    }

    private void AddEdge(MeshBuilder mb, int x, int z, int dx, int dz,
        Vector3 a0, Vector3 b0, float fh, float ceil, Vector3 center,
        Vector3 wallCol, Vector3 stepCol, bool isShaft = false)
    {
        Vector3 AtY(Vector3 p, float y) => new(p.X, y, p.Z);
        void Quad(float y0, float y1, Vector3 col) =>
            mb.AddQuadFacing(AtY(a0, y0), AtY(a0, y1), AtY(b0, y1), AtY(b0, y0), center, col, 1f);

        // Adjoining a kit lift shaft: no wall at all,
        // the car provides the barrier while doors are closed.
        if (ShaftAt(x + dx, z + dz) != null) return;

        if (isShaft)
        {
            // Shaft side: only walls where there is no tile at all.
            if (this[x + dx, z + dz] == Tile.Solid) Quad(fh, ceil, wallCol);
            return;
        }
        // When the neighbour is not Solid it must lie inside the grid, so the direct _floorH read
        // below stays in bounds.
        if (this[x + dx, z + dz] == Tile.Solid) { Quad(fh, ceil, wallCol); return; }
        float nfh = _floorH[x + dx, z + dz];
        // The neighbour's ceiling is taken to sit the same room height above its own floor.
        float nceil = nfh + (ceil - fh);
        if (MathF.Abs(nfh - fh) > MaxStep) { Quad(fh, ceil, wallCol); return; }
        // Where the neighbour's floor is higher, the riser is drawn in stepCol;
        // where its ceiling is lower, the remaining wall is drawn in wallCol.
        float flo = MathF.Max(fh, nfh), fhi = MathF.Min(ceil, nceil);
        if (fh < flo) Quad(fh, MathF.Min(flo, ceil), stepCol);
        if (ceil > fhi) Quad(MathF.Max(fhi, fh), ceil, wallCol);
    }

    /// <summary>
    /// Throws NullReferenceException if BuildMesh has not run.
    /// </summary>
    public void DrawStatic() => _mesh!.Draw();
    public void DrawExit() => _exitMesh!.Draw();

    public void Update(float dt)
    {
        // Doors open at 1.8 per second, so they reach fully open after about 0.56 s, clamped at 1.
        // Nothing here closes them.
        foreach (var d in Doors)
            if (d.Opening && d.Open < 1f) d.Open = MathF.Min(1f, d.Open + dt * 1.8f);
        // Bob timers advance only for items not yet taken.
        foreach (var k in Keys) if (!k.Taken) k.Bob += dt;
        foreach (var p in Pickups) if (!p.Taken) p.Bob += dt;
    }

    /// <summary>
    /// The null-conditional calls do nothing when BuildMesh never ran.
    /// </summary>
    public void Dispose() { _mesh?.Dispose(); _exitMesh?.Dispose(); }
}
