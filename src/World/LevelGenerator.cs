using FPS2.Engine;
using FPS2.Monsters;
using OpenTK.Mathematics;

namespace FPS2.World;

public static class LevelGenerator
{
    /// <summary>
    /// Builds a procedural level: rooms on storeys 0-3 joined by corridors, a locked
    /// key chain, lifts, secret rooms, monsters and pickups. Retries with new random
    /// streams until a layout with a solvable lock order comes out.
    /// </summary>
    public static Level Generate(int seed, int levelNumber)
    {
        // Only layouts whose lock order validates are accepted. After 400 rejected attempts, the
        // non-strict pass below always returns a level.
        for (int attempt = 0; attempt < 400; attempt++)
        {
            // Returns null when the ordered locks cannot be gated or fail validation.
            Level? level = TryGenerate(seed, levelNumber, attempt, strict: true);
            if (level != null) return level;
        }
        // Degenerate seeds fall back to an unordered lock layout.
        return TryGenerate(seed, levelNumber, 0, strict: false)!;
    }

    /// <summary>Height of one storey.</summary>
    private const float StoreyStep = 1.5f;
    private const int MaxStorey = 3;
    private const int ElevatorStorey = 2;

    private static Level? TryGenerate(int seed, int levelNumber, int attempt, bool strict)
    {
        // Mixes the seed, level and attempt into one stream, so each retry gets a fresh layout
        // while the same seed and level always replay the same sequence of attempts.
        var rng = new Random(seed + levelNumber * 7919 + attempt * 1_000_003);
        // The map grows by 2 tiles per level up to level 8: 42 on level 1, 56 from level 8 on.
        int size = 40 + Math.Min(levelNumber, 8) * 2;
        var level = new Level(size, size)
        {
            Palette = Themes[Math.Abs(seed + levelNumber) % Themes.Length]
        };

        // --- Rooms (>= 1 m wall gaps keep corridors between them).
        var rooms = new List<Room>();
        // Level 1 targets 10 rooms and level 6 targets 13. Placement gives up after target*12
        // tries, so crowded maps end with fewer rooms.
        int target = Math.Max(10, 7 + levelNumber);
        for (int attempt2 = 0; attempt2 < target * 12 && rooms.Count < target; attempt2++)
        {
            int w = rng.Next(5, 10), h = rng.Next(5, 10);
            // Next's upper bound is exclusive, so every room keeps at least 2 tiles to each map
            // edge. With size 40 and w 9, x falls in [2, 28].
            int x = rng.Next(2, size - w - 2), z = rng.Next(2, size - h - 2);
            var room = new Room(x, z, w, h);
            bool overlaps = false;
            foreach (var other in rooms)
            {
                if (room.OverlapsWithGap(other)) { overlaps = true; break; }
            }
            if (!overlaps) rooms.Add(room);
        }
        // Guarantees separate spawn and exit rooms. This room is not checked for overlap.
        if (rooms.Count < 2) rooms.Add(new Room(size / 2, size / 2, 5, 5));

        // --- Locked chain: spawn[0] < b < y < exit[last]: blue -> yellow -> red.
        // The zone ranks are picked BEFORE corridors are carved so the shortcut
        // corridors can avoid crossing a zone boundary and reopening a lock. The
        // fallback attempt skips the ordering: a single exit key with a spawn fallback.
        int roomCount = rooms.Count;
        // -1 marks "no ordering"; the zone-crossing test below then never fires.
        int yRank = -1, rRank = -1;
        if (strict && roomCount >= 4)
        {
            // Strict ordering must be satisfiable: keep both locked zones
            // non-empty with at least one open room between them.
            yRank = 1 + rng.Next(0, roomCount - 3);       // [1, rank(r) - 2]
            // rRank is always below the last index, so the red zone is never empty.
            rRank = yRank + 1 + rng.Next(0, roomCount - 2 - yRank); // [rank(y) + 1, last - 1]
        }

        // Each room lies within one storey of the previous one, so the chain
        // corridors never have to climb more than one storey.
        var elev = new int[rooms.Count];
        for (int i = 1; i < rooms.Count; i++)
        {
            // One draw in four steps down, one steps up and two stay level, clamped to storeys
            // 0..3.
            int d = rng.Next(4) switch { 0 => -1, 3 => 1, _ => 0 };
            elev[i] = Math.Clamp(elev[i - 1] + d, 0, MaxStorey);
        }
        var roomTile = new bool[size, size];
        for (int i = 0; i < rooms.Count; i++)
        {
            var room = rooms[i];
            float h = elev[i] * StoreyStep;
            for (int tx = room.X; tx < room.X + room.W; tx++)
                for (int tz = room.Z; tz < room.Z + room.H; tz++)
                {
                    level[tx, tz] = Tile.Floor;
                    level.SetFloorHeight(tx, tz, h);
                    roomTile[tx, tz] = true;
                }
        }
        // Chain corridors in order.
        for (int i = 1; i < rooms.Count; i++)
            CarveCorridor(level, rooms[i - 1], rooms[i], rng);

        // Extra corridors for loops (must be mostly level to feel good).
        int extra = Math.Min(2, rooms.Count - 2);
        for (int e = 0; e < extra; e++)
        {
            // The exclusive upper bound leaves the exit room out of loop corridors.
            int a = rng.Next(0, rooms.Count - 1), b = rng.Next(0, rooms.Count - 1);
            int lo = Math.Min(a, b), hi = Math.Max(a, b);
            // A loop whose ends sit on either side of rank yRank or rRank would bypass that gate,
            // so it is skipped.
            bool crossesZone = (lo < yRank && hi >= yRank) || (lo < rRank && hi >= rRank);
            if (a != b && Math.Abs(elev[a] - elev[b]) <= 1 && !crossesZone)
                CarveCorridor(level, rooms[a], rooms[b], rng);
        }

        // Blend corridor heights between the rooms they join.
        RelaxHeights(level, roomTile, 80);

        // Room 0 is the spawn and the last room is the exit; the lock zones below are ranges of
        // this list order.
        var spawnRoom = rooms[0];
        var exitRoom = rooms[^1];

        level.ExitTile = new Vector2i(exitRoom.CX, exitRoom.CZ);

        // If the exit can't be reached over walkable steps, flatten the whole level.
        if (!ExitReachable(level, spawnRoom.CX, spawnRoom.CZ))
        {
            for (int gx = 0; gx < size; gx++)
                for (int gz = 0; gz < size; gz++)
                    level.SetFloorHeight(gx, gz, 0);
            // Every room now stands on storey 0, so lifts built later start from that floor.
            Array.Clear(elev);
        }

        // Spawn is placed at eye height above the tile centre.
        level.SpawnPos = level.TileCenter(spawnRoom.CX, spawnRoom.CZ) + Vector3.UnitY * 1.7f;
        level.SpawnYaw = MathHelper.DegreesToRadians(rng.Next(0, 360));
        level.ExitPos = level.TileCenter(exitRoom.CX, exitRoom.CZ);

        // --- Locked chain + keys (blue -> yellow -> red), per the pre-assigned order.
        bool ordered = strict && yRank > 0
            ? BuildOrderedLocks(level, rooms, yRank, rRank, rng)
            : BuildFallbackLocks(level, rooms, spawnRoom, exitRoom, rng);
        if (!ordered) return null;

        // Corridor steps too tall to walk become lifts; the remaining room
        // entrances get plain doors; then a few elevators to side chambers.
        ConvertTallStairsToLifts(level, roomTile);
        GateRemainingRooms(level, rooms);
        PlaceElevators(level, rooms, elev, rng, levelNumber);

        // --- Secret rooms (pushwalls off existing rooms).
        var secretWeapons = PlaceSecretRooms(level, rooms, seed, levelNumber);
        // Room lights.
        foreach (var room in rooms)
        {
            int c = rng.Next(LightColors.Length);
            var color = LightColors[c];
            // The offset is 1..Length-1, so the second colour never equals the first.
            var complement = LightColors[(c + 1 + rng.Next(LightColors.Length - 1)) % LightColors.Length];
            // A 5x5 room gets 2 lamps (25/12); a 9x9 room would get 6 and is capped at 4.
            int lights = Math.Clamp(room.W * room.H / 12, 1, 4);
            for (int i = 0; i < lights; i++)
            {
                // Lamp count grows with the room's area, up to four. Every second
                // bulb uses a second colour, so a room is not one flat tint.
                int lx = rng.Next(room.X + 1, room.X + room.W - 1);
                int lz = rng.Next(room.Z + 1, room.Z + room.H - 1);
                var pos = level.TileCenter(lx, lz) + Vector3.UnitY * 3.6999998f;
                var lc = (i % 2 == 0 ? color : complement) * (1.3f + rng.NextSingle() * 0.4f);
                level.Lights.Add(new Light(pos, lc, 18 + rng.NextSingle() * 8f, -Vector3.UnitY));
            }
        }
        // Exit beacon: green glow marks the exit.
        level.Lights.Add(new Light(level.ExitPos + Vector3.UnitY * StoreyStep,
            new Vector3(0.3f, 1f, 0.5f), 12));

        // --- Monsters: rooms away from the spawn and exit rooms, shuffled.
        var spawnable = rooms.Where(r => r != spawnRoom && r != exitRoom).ToList();
        // These fallbacks keep spawnable non-empty for the modulo indexing below.
        if (spawnable.Count == 0) spawnable = rooms.Where(r => r != spawnRoom).ToList();
        if (spawnable.Count == 0) spawnable = [.. rooms];
        for (int i = spawnable.Count - 1; i > 0; i--)
        {
            int j = rng.Next(i + 1);
            (spawnable[i], spawnable[j]) = (spawnable[j], spawnable[i]);
        }

        // The first eight shuffled rooms are guaranteed a pack.
        var arenaRooms = new HashSet<Room>();
        // With fewer than eight candidates the indices wrap, so the set just holds every room.
        for (int i = 1; i <= 8; i++) arenaRooms.Add(spawnable[(i - 1) % spawnable.Count]);

        // The monster cap starts at 36 on level 1 and reaches 90 from level 5 on.
        float popScale = MathF.Min(1f, 0.4f + 0.15f * (levelNumber - 1));
        int cap = (int)MathF.Round(90 * popScale);
        int spawned = 0;
        // A pack is never scaled below one monster.
        int perRoom(int n) => Math.Max(1, (int)MathF.Round(n * popScale));
        var fightRooms = new List<Room>();
        // Room 0 is left out, so nothing spawns beside the player; the exit room is included.
        for (int i = 1; i < rooms.Count; i++) fightRooms.Add(rooms[i]);
        // Order follows the room list, not the shuffle. Once the cap is hit, the remaining arena
        // rooms get nothing.
        foreach (var room in fightRooms.Where(arenaRooms.Contains))
        {
            if (spawned >= cap) break;
            // Adds one extra monster per four levels, up to 3, and never fewer than 2 per arena.
            int count = Math.Max(2, perRoom(rng.Next(2, 5) + Math.Min(levelNumber / 4, 3)));
            spawned += SpawnPack(level, room, Math.Min(count, cap - spawned), levelNumber, rng);
        }
        // The largest fight room gets a big encounter.
        if (fightRooms.Count > 0)
        {
            int biggest = 0;
            for (int i = 1; i < fightRooms.Count; i++)
                if (fightRooms[i].W * fightRooms[i].H > fightRooms[biggest].W * fightRooms[biggest].H) biggest = i;
            int juicy = perRoom(rng.Next(6, 10) + levelNumber);
            // The room may already hold an arena pack; this adds to it. Min keeps the total within
            // the cap.
            spawned += SpawnPack(level, fightRooms[biggest], Math.Min(juicy, cap - spawned), levelNumber, rng);
            fightRooms.RemoveAt(biggest);
        }
        // Other fight rooms: mostly small packs, sometimes a big mob, sometimes empty.
        foreach (var room in fightRooms)
        {
            if (spawned >= cap) break;
            float roll = rng.NextSingle();
            // 30% big mob, 60% small pack, 10% empty. A zero count returns 0 from SpawnPack.
            int count = roll < 0.30f ? perRoom(rng.Next(6, 10) + levelNumber)
                      : roll < 0.90f ? perRoom(rng.Next(3, 6) + levelNumber / 2)
                      : 0;
            spawned += SpawnPack(level, room, Math.Min(count, cap - spawned), levelNumber, rng);
        }

        // A boss every fifth level, in the exit room.
        if (levelNumber % 5 == 0)
        {
            // The boss uses its own seed, so its spec does not depend on this rng's position.
            var bossSpec = MonsterGenerator.CreateBoss(seed ^ 0x805, levelNumber);
            level.Monsters.Add(new Monster(bossSpec, level.TileCenter(exitRoom.CX, exitRoom.CZ)) { Yaw = (float)(rng.NextDouble() * MathF.PI * 2) });
        }

        // --- Pickups: plentiful ammo (more with more monsters), then fewer
        // health packs, then one weapon per slot not reserved for a secret room.
        int packs = 4 + levelNumber * 2 + level.Monsters.Count / 6;
        int keys = 2 + levelNumber;
        for (int p = 0; p < packs + keys && rooms.Count > 0; p++)
        {
            var r = rooms[rng.Next(0, rooms.Count)];
            var pos = level.TileCenter(rng.Next(r.X, r.X + r.W), rng.Next(r.Z, r.Z + r.H));
            // The first 'packs' drops are ammo; the remaining ones are health.
            var kind = p < packs ? PickupKind.Ammo : PickupKind.Health;
            level.Pickups.Add(new Pickup { Position = pos + Vector3.UnitY * 0.8f,
                Kind = kind, Amount = kind == PickupKind.Health ? 25 : 2 });
        }
        for (int slot = 1; slot <= 8; slot++)
        {
            // That weapon is already placed in a secret pocket, so no second copy is dropped.
            if (secretWeapons.Contains(slot)) continue; // reserved for a secret room
            // Slots cycle through the shuffled rooms, wrapping when there are fewer than eight.
            var r = spawnable[(slot - 1) % spawnable.Count];
            int tx = rng.Next(r.X, r.X + r.W), tz = rng.Next(r.Z, r.Z + r.H);
            level.Pickups.Add(new Pickup { Position = level.TileCenter(tx, tz) + Vector3.UnitY * 0.9f,
                Kind = PickupKind.Weapon, WeaponSlot = slot });
        }
        return level;
    }

    /// <summary>
    /// Routes a corridor as an L between the two room centres, one tile wide, and
    /// returns the traversed tiles.
    /// </summary>
    private static List<Vector2i> CarveCorridor(Level level, Room a, Room b, Random rng)
    {
        var path = new List<Vector2i>();
        int x = a.CX, z = a.CZ;
        // Every step is carved and recorded, including the starting centre.
        void Visit() { Carve(level, x, z); path.Add(new Vector2i(x, z)); }
        Visit();
        // A coin flip picks which leg of the L comes first, so parallel corridors don't always
        // bend the same way.
        if (rng.Next(2) == 0)
        {
            while (x != b.CX) { x += Math.Sign(b.CX - x); Visit(); }
            while (z != b.CZ) { z += Math.Sign(b.CZ - z); Visit(); }
        }
        else
        {
            while (z != b.CZ) { z += Math.Sign(b.CZ - z); Visit(); }
            while (x != b.CX) { x += Math.Sign(b.CX - x); Visit(); }
        }
        return path;
    }

    /// <summary>
    /// Repeatedly averages the floor heights of non-room floor tiles from their
    /// floor neighbours, so corridors blend between rooms instead of cliff-stepping.
    /// </summary>
    private static void RelaxHeights(Level level, bool[,] roomTile, int iterations)
    {
        // Updates in place, so later tiles in one sweep already see this sweep's values. Room
        // tiles never change and act as the fixed ends.
        ReadOnlySpan<(int dx, int dz)> Dirs = [(1, 0), (-1, 0), (0, 1), (0, -1)];
        for (int t = 0; t < iterations; t++)
            for (int x = 0; x < level.Width; x++)
                for (int z = 0; z < level.Height; z++)
                {
                    if (level[x, z] != Tile.Floor || roomTile[x, z]) continue;
                    float sum = 0;
                    int n = 0;
                    foreach (var (dx, dz) in Dirs)
                        if (level[x + dx, z + dz] == Tile.Floor) { sum += level.FloorHeightTile(x + dx, z + dz); n++; }
                    // A tile with no floor neighbour keeps its height.
                    if (n > 0) level.SetFloorHeight(x, z, sum / n);
                }
    }

    /// <summary>DFS over walkable adjacent level tiles from <paramref name="sx"/>/<paramref name="sz"/>.</summary>
    private static bool ExitReachable(Level level, int sx, int sz)
    {
        ReadOnlySpan<(int dx, int dz)> Dirs = [(1, 0), (-1, 0), (0, 1), (0, -1)];
        var seen = new bool[level.Width, level.Height];
        var stack = new Stack<Vector2i>();
        stack.Push(new Vector2i(sx, sz));
        seen[sx, sz] = true;
        while (stack.Count > 0)
        {
            var t = stack.Pop();
            float h = level.FloorHeightTile(t.X, t.Y);
            foreach (var (dx, dz) in Dirs)
            {
                int nx = t.X + dx, nz = t.Y + dz;
                if (nx < 0 || nz < 0 || nx >= level.Width || nz >= level.Height) continue;
                if (level[nx, nz] != Tile.Floor || seen[nx, nz]) continue;
                // Same 1.6 step limit used by the door and lift checks.
                if (MathF.Abs(level.FloorHeightTile(nx, nz) - h) > 1.6f) continue;
                seen[nx, nz] = true;
                stack.Push(new Vector2i(nx, nz));
            }
        }
        return seen[level.ExitTile.X, level.ExitTile.Y];
    }

    private static void Carve(Level level, int x, int z)
    {
        // The outermost ring is never opened, so the map stays enclosed.
        if (x > 0 && z > 0 && x < level.Width - 1 && z < level.Height - 1)
            level[x, z] = Tile.Floor;
    }

    // ------------------------------------------------------------------ combat

    /// <summary>Drops a pack of monsters on up to <paramref name="count"/> distinct tiles of the room.</summary>
    private static int SpawnPack(Level level, Room room, int count, int levelNumber, Random rng)
    {
        if (count <= 0) return 0;
        var tiles = new List<Vector2i>();
        for (int x = room.X; x < room.X + room.W; x++)
            for (int z = room.Z; z < room.Z + room.H; z++)
                tiles.Add(new Vector2i(x, z));
        for (int i = tiles.Count - 1; i > 0; i--)
        {
            int j = rng.Next(i + 1);
            (tiles[i], tiles[j]) = (tiles[j], tiles[i]);
        }

        for (int i = 0; i < count; i++)
        {
            // If count exceeds the room's tiles, monsters start sharing tiles.
            var t = tiles[i % tiles.Count];
            var pos = level.TileCenter(t.X, t.Y);
            var spec = MonsterGenerator.Create(rng.Next(), levelNumber);
            var monster = new Monster(spec, pos) { Yaw = (float)(rng.NextDouble() * MathF.PI * 2) };
            // Roaming packs: a random patrol route through the pack's own tiles for
            // monsters without beam, rapid-fire or summoning attacks. Route nodes are
            // tile centres.
            if (!spec.BeamAttack && !spec.RapidFire && !spec.Summoner && tiles.Count >= 3
                && rng.NextSingle() < 0.5f)
            {
                int stops = rng.Next(2, 4);
                var route = new List<Vector3>(stops);
                for (int s = 0; s < stops; s++)
                {
                    var wp = tiles[rng.Next(tiles.Count)];
                    route.Add(level.TileCenter(wp.X, wp.Y));
                }
                monster.Patrolling = true;
                monster.PatrolPoints = route;
            }
            level.Monsters.Add(monster);
        }
        return count;
    }

    // ------------------------------------------------------------------ gating

    /// <summary>Places a key card above the centre of a tile.</summary>
    private static void PlaceKey(Level level, int cx, int cz, int keyId)
    {
        var pos = level.TileCenter(cx, cz);
        level.Keys.Add(new KeyPickup { Position = pos + Vector3.UnitY, KeyId = keyId, Color = KeyColors[keyId] });
    }

    private static bool GateRoom(Level level, Room room, int keyId)
    {
        var entrances = FindEntrances(level, room);
        if (entrances.Count == 0) return false;
        foreach (var e in entrances)
            if (level.DoorAt(e.X, e.Y) != null) return false; // never stack two doors on one tile
        foreach (var e in entrances)
        {
            // A door tile needs walls on both sides across the passage.
            bool alongX = room.Contains(e.X - 1, e.Y) || room.Contains(e.X + 1, e.Y);
            // An entrance with floor at its sides is part of a wide opening, so it gets no door.
            // The room itself still counts as gated.
            if ((alongX ? level[e.X, e.Y - 1] == Tile.Floor || level[e.X, e.Y + 1] == Tile.Floor
                        : level[e.X - 1, e.Y] == Tile.Floor || level[e.X + 1, e.Y] == Tile.Floor))
                continue;
            int dx = alongX ? 1 : 0, dz = alongX ? 0 : 1;
            // A door needs a level approach from BOTH sides (either side may be the
            // low corridor), or the gate spans an instant wall rise.
            float h0 = level.FloorHeightTile(e.X, e.Y);
            // The tiles before and after the door must be floor within 1.6 height of it.
            if (level[e.X - dx, e.Y - dz] != Tile.Floor || level[e.X + dx, e.Y + dz] != Tile.Floor
                || MathF.Abs(level.FloorHeightTile(e.X - dx, e.Y - dz) - h0) > 1.6f
                || MathF.Abs(level.FloorHeightTile(e.X + dx, e.Y + dz) - h0) > 1.6f)
                continue;
            // AlongX means the door spans the Z axis (the passage runs along X).
            level.Doors.Add(new Door { TileX = e.X, TileZ = e.Y, KeyId = keyId,
                Color = KeyColors[keyId], AlongX = alongX });
        }
        return true;
    }

    private static bool BuildOrderedLocks(Level level, List<Room> rooms, int rb, int ry, Random rng)
    {
        int last = rooms.Count;
        // rb is yRank and ry is rRank. The blue gate guards rank rb, yellow guards ry, and red
        // guards the exit.
        if (!GateRoom(level, rooms[rb], 1)) return false;      // blue gate into room rb
        if (!GateRoom(level, rooms[ry], 2)) return false;      // yellow gate into room ry
        if (!GateRoom(level, rooms[^1], 0)) return false;       // red gate to the exit
        // Blue key in rooms 0..rb-1, reachable from spawn without keys.
        PlaceKeyInZone(level, rooms, 0, rb - 1, 1, rng);        // blue key from zone1
        // The yellow key lies behind the blue gate and before the yellow one.
        PlaceKeyInZone(level, rooms, rb, ry - 1, 2, rng);       // yellow key from zone2
        // The red key is in ry..last-2, so never in the exit room it opens.
        PlaceKeyInZone(level, rooms, ry, last - 2, 0, rng);     // red key from zone3
        // The validator decides whether the keys can actually be collected in blue, yellow, red
        // order.
        return LevelValidator.ValidateOrder(level, [1, 2, 0]);
    }

    private static void PlaceKeyInZone(Level level, List<Room> rooms, int lo, int hi, int keyId, Random rng)
    {
        // Max(1, ...) keeps Next's range valid when hi < lo, and the clamp then pins the index to
        // lo.
        int index = Math.Clamp(lo + rng.Next(0, Math.Max(1, hi - lo + 1)), lo, hi);
        var r = rooms[index];
        PlaceKey(level, r.CX, r.CZ, keyId);
    }

    private static bool BuildFallbackLocks(Level level, List<Room> rooms, Room spawnRoom, Room exitRoom, Random rng)
    {
        // The result is ignored: if no door could be placed, the level simply has no lock.
        GateRoom(level, exitRoom, 0);
        if (level.Doors.Count > 0)
        {
            // The key is never placed in the exit room.
            var keyRoom = rooms[rng.Next(0, rooms.Count - 1)];
            PlaceKey(level, keyRoom.CX, keyRoom.CZ, 0);
            // If that spot fails validation, the key moves to the spawn room as a second try.
            if (!LevelValidator.Validate(level).Ok) { level.Keys.Clear(); PlaceKey(level, spawnRoom.CX, spawnRoom.CZ, 0); }
            if (!LevelValidator.Validate(level).Ok)
            {
                // still unsolvable: drop the gate entirely
                level.Doors.Clear();
                level.Keys.Clear();
            }
        }
        return true;
    }

    // ------------------------------------------------------------------ colours

    private static readonly Vector3[] LightColors =
    [
        new Vector3(1.0f, 0.55f, 0.25f), new Vector3(0.3f, 0.65f, 1.0f), new Vector3(0.4f, 1.0f, 0.55f),
        new Vector3(1.0f, 0.4f, 0.7f), new Vector3(0.75f, 0.4f, 1.0f), new Vector3(1.0f, 0.85f, 0.4f),
        new Vector3(0.3f, 1.0f, 0.9f), new Vector3(1.0f, 0.35f, 0.3f),
    ];

    private static readonly Vector3[] Themes =
    [
        new Vector3(0.8f, 0.3f, 0.25f), new Vector3(0.25f, 0.5f, 0.8f), new Vector3(0.4f, 0.7f, 0.35f),
        new Vector3(0.7f, 0.6f, 0.25f), new Vector3(0.6f, 0.3f, 0.7f),
    ];

    /// <summary>Key-card colours, indexed by key id; doors use the colour of their key.</summary>
    public static readonly Vector3[] KeyColors =
    [
        new Vector3(1f, 0.15f, 0.15f),   // key 0: red
        new Vector3(0.2f, 0.5f, 1f),     // key 1: blue
        new Vector3(1f, 0.85f, 0.2f),    // key 2: yellow
    ];

    private static readonly Vector3 GenericDoorColor = new(0.62f, 0.64f, 0.68f); // keyId -1: silver
    private readonly record struct Room(int X, int Z, int W, int H)
    {
        public int CX => X + W / 2;
        public int CZ => Z + H / 2;
        public bool Contains(int x, int z) => x >= X && x < X + W && z >= Z && z < Z + H;
        /// <summary>
        /// Each room is grown by one tile on every side before testing, so accepted rooms keep at
        /// least one wall tile between them.
        /// </summary>
        public bool OverlapsWithGap(Room o) => X - 1 < o.X + o.W && X + W + 1 > o.X && Z - 1 < o.Z + o.H && Z + H + 1 > o.Z;
    }

    /// <summary>
    /// Floor tiles just outside the room that touch it edge-on: the mouths of the
    /// corridors leading into it.
    /// </summary>
    private static List<Vector2i> FindEntrances(Level level, Room room)
    {
        // Any floor tile in the ring around the room.
        var list = new List<Vector2i>();
        // Scans the one-tile ring around the room.
        for (int x = room.X - 1; x <= room.X + room.W; x++)
            for (int z = room.Z - 1; z <= room.Z + room.H; z++)
            {
                if (room.Contains(x, z) || level[x, z] != Tile.Floor) continue;
                // Corner tiles don't count: the tile must share an edge with the room.
                if (room.Contains(x - 1, z) || room.Contains(x + 1, z) || room.Contains(x, z - 1) || room.Contains(x, z + 1))
                    list.Add(new Vector2i(x, z));
            }
        return list;
    }

    private static void ConvertTallStairsToLifts(Level level, bool[,] roomTile)
    {
        ReadOnlySpan<(int dx, int dz)> dirs = [(1, 0), (0, 1)];
        for (int x = 1; x < level.Width - 1; x++)
            for (int z = 1; z < level.Height - 1; z++)
            {
                if (level[x, z] != Tile.Floor || roomTile[x, z]) continue;
                if (level.ShaftAt(x, z) != null || level.DoorAt(x, z) != null) continue;

                foreach (var dir in dirs)
                {
                    // Only +X and +Z are tried; the opposite direction would test the same three
                    // tiles mirrored.
                    int px = dir.dx, pz = dir.dz;      // step axis
                    int lx = -pz, lz = px;             // side axis, tiles must lie along it
                    int l = x - px;
                    int h = x + px;
                    if (level[l, z - pz] != Tile.Floor || level[h, z + pz] != Tile.Floor) continue;
                    // Both side tiles must be non-floor, so the lift sits in a one-wide corridor.
                    if (level[x + lx, z + lz] == Tile.Floor || level[x - lx, z - lz] == Tile.Floor) continue;
                    if (level.DoorAt(l, z - pz) != null || level.DoorAt(h, z + pz) != null) continue;
                    if (level.ShaftAt(l, z - pz) != null || level.ShaftAt(h, z + pz) != null) continue;
                    float landingA = level.FloorHeightTile(x, z);
                    float landingB = level.FloorHeightTile(l, z - pz);
                    float landingC = level.FloorHeightTile(h, z + pz);
                    // The step must be over 0.8 to be too steep to walk but at most 1.6, the same
                    // limit the flood fill uses.
                    if (MathF.Abs(landingA - landingB) > 1.6f || MathF.Abs(landingA - landingC) > 1.6f) continue;
                    if (MathF.Max(MathF.Abs(landingA - landingB), MathF.Abs(landingA - landingC)) <= 0.8f) continue;

                    // When landingB <= landingC, l is the lower landing. Either way the RoomL end
                    // is the lower one and Y0 its height.
                    bool bHigher = landingB <= landingC;
                    // The lift starts level with its lower landing.
                    level.SetFloorHeight(x, z, MathF.Min(landingB, landingC));
                    level.Elevators.Add(new Elevator
                    {
                        TileX = x,
                        TileZ = z,
                        RoomLX = bHigher ? l : h,
                        RoomLZ = bHigher ? z - pz : z + pz,
                        FarLX = bHigher ? h : l,
                        FarLZ = bHigher ? z + pz : z - pz,
                        Y0 = MathF.Min(landingB, landingC),
                        Y1 = MathF.Max(landingB, landingC),
                        Pos = 0f,
                        Target = 0f,
                    });
                    // Once a lift is built, the other axis is not tried for this tile.
                    break;
                }
            }
    }

    private static void PlaceElevators(Level level, List<Room> rooms, int[] elev, Random rng, int levelNumber)
    {
        // Aims for one or two lifts; rooms with no room for a chamber are skipped.
        int desired = rng.Next(2) == 0 ? 1 : 2;
        var order = new List<int>();
        for (int i = 0; i < rooms.Count; i++) order.Add(i);
        for (int i = order.Count - 1; i > 0; i--)
        {
            int j = rng.Next(i + 1);
            (order[i], order[j]) = (order[j], order[i]);
        }

        int built = 0;
        foreach (int roomIndex in order)
        {
            if (built >= desired) return;
            if (TryBuildElevator(level, rooms[roomIndex], elev[roomIndex], rng))
                built++;
        }
    }

    private static void GateRemainingRooms(Level level, List<Room> rooms)
    {
        foreach (var room in rooms)
        {
            foreach (var e in FindEntrances(level, room))
            {
                // Tiles that already have a key door, pushwall or lift are left alone.
                if (level.DoorAt(e.X, e.Y) != null || level.ShaftAt(e.X, e.Y) != null) continue;
                bool alongX = room.Contains(e.X - 1, e.Y) || room.Contains(e.X + 1, e.Y);
                if (alongX ? level[e.X, e.Y - 1] == Tile.Floor || level[e.X, e.Y + 1] == Tile.Floor
                           : level[e.X - 1, e.Y] == Tile.Floor || level[e.X + 1, e.Y] == Tile.Floor)
                    continue;

                int dx = alongX ? 1 : 0, dz = alongX ? 0 : 1;
                float h0 = level.FloorHeightTile(e.X, e.Y);
                // This also refuses a door next to another door along the passage.
                if (level[e.X - dx, e.Y - dz] != Tile.Floor || level[e.X + dx, e.Y + dz] != Tile.Floor
                    || MathF.Abs(level.FloorHeightTile(e.X - dx, e.Y - dz) - h0) > 1.6f
                    || MathF.Abs(level.FloorHeightTile(e.X + dx, e.Y + dz) - h0) > 1.6f
                    || level.DoorAt(e.X - dx, e.Y - dz) != null || level.DoorAt(e.X + dx, e.Y + dz) != null)
                    continue;

                level.Doors.Add(new Door
                {
                    TileX = e.X,
                    TileZ = e.Y,
                    KeyId = -1,
                    Color = GenericDoorColor,
                    AlongX = alongX,
                });
            }
        }
    }

    // ------------------------------------------------------------------ secret rooms

    /// <summary>
    /// Builds pushwall secret rooms off existing rooms and fills them with the
    /// reserved weapons and rolled power-ups. Returns the weapon slots reserved
    /// for secret rooms.
    /// </summary>
    private static HashSet<int> PlaceSecretRooms(Level level, List<Room> rooms, int seed, int levelNumber)
    {
        // Weapon slots 4 and 8 always go to secret rooms; slot 7 joins them on
        // roughly one level in three.
        var payloads = new List<SecretPayload>();
        // Each payload rolls on its own seeded stream. Adding or removing one roll does not shift
        // the others, and the layout rng is not consumed.
        var secretRng = new Random(seed * 83_492_791 ^ levelNumber * 40503 ^ 0xB7E);
        // About 30% of levels also hide slot 7. The returned set keeps these slots out of the open
        // weapon drops.
        var fixedSecrets = new HashSet<int>(secretRng.NextSingle() < 0.30f ? new[] { 4, 8, 7 } : new[] { 4, 8 });
        foreach (int slot in fixedSecrets)
            payloads.Add(new SecretPayload(PickupKind.Weapon, 0f, 0, slot));
        // Side closets widen the level's reward surface without another fight.
        var closetRng = new Random(seed * 40499 ^ levelNumber * 55351 ^ 0x50DA7);
        if (closetRng.NextSingle() < 0.25f) payloads.Add(new SecretPayload(PickupKind.SuperHealth, 0f, 0, -1));
        var extraRng = new Random(seed * 92821 ^ levelNumber * 68917 ^ 0x12ED5);
        if (extraRng.NextSingle() < 0.30f) payloads.Add(new SecretPayload(PickupKind.Invuln, 30f, 0, -1)); // invulnerability sphere
        var refugeRng = new Random(seed * 33203 ^ levelNumber * 60623 ^ 0x5A11);
        // The tier is Next(n+1): 0 only below level 2, 0..1 on levels 2-3, and 0..2 from level 4.
        if (refugeRng.NextSingle() < 0.45f) payloads.Add(new SecretPayload(PickupKind.Armor, 0f, refugeRng.Next((levelNumber >= 4 ? 2 : levelNumber >= 2 ? 1 : 0) + 1), -1));
        // Rare combat power-ups, one roll each so several can show up on the same level.
        var quadRng = new Random(seed * 26417 ^ levelNumber * 71483 ^ 0xA17D);
        if (quadRng.NextSingle() < 0.22f) payloads.Add(new SecretPayload(PickupKind.Quad, 25f, 0, -1));
        var invisRng = new Random(seed * 15083 ^ levelNumber * 48611 ^ 0xC43B);
        if (invisRng.NextSingle() < 0.20f) payloads.Add(new SecretPayload(PickupKind.Invis, 25f, 0, -1));
        var order = new Random(seed * 51203 ^ levelNumber * 83717 ^ 0x5EC27);
        var mids = new List<int>();
        for (int i = 0; i < rooms.Count; i++) mids.Add(i);
        for (int i = mids.Count - 1; i > 0; i--) { int j = order.Next(i + 1); (mids[i], mids[j]) = (mids[j], mids[i]); }

        int ri = 0;
        foreach (var payload in payloads)
        {
            List<Vector2i>? secretTiles = null;
            // ri carries across payloads, so each room is tried at most once and every pocket
            // comes off a different attempt.
            while (ri < mids.Count && secretTiles == null)
                secretTiles = TryBuildSecretRoom(level, rooms[mids[ri++]], order);
            // Once all rooms are used up, the remaining payloads are dropped. Their weapon slots
            // stay reserved and spawn nowhere.
            if (secretTiles == null) continue; // map too tight: no more secrets on this level

            // The payload sits on a random tile of the pocket.
            var pit = secretTiles[order.Next(secretTiles.Count)];
            float y = payload.Kind switch { PickupKind.Weapon or PickupKind.Armor => 0.9f, PickupKind.Invuln => 1.15f, _ => 1f };
            level.Pickups.Add(new Pickup { Position = level.TileCenter(pit.X, pit.Y) + Vector3.UnitY * y,
                Kind = payload.Kind, Amount = payload.Amount, Tier = payload.Tier, WeaponSlot = payload.Slot });
        }

        return fixedSecrets;
    }

    /// <summary>
    /// Carves a 3x3 pocket off one side of a room (only where it and a margin around
    /// it are solid rock inside the map) and opens its mouth with a pushwall secret door.
    /// </summary>
    private static List<Vector2i>? TryBuildSecretRoom(Level level, Room room, Random rng)
    {
        float roomH = level.FloorHeightTile(room.CX, room.CZ);
        ReadOnlySpan<(int dx, int dz)> dirs = [(1, 0), (-1, 0), (0, 1), (0, -1)];
        int shuffle = rng.Next(4);
        for (int di = 0; di < 4; di++)
        {
            var (dx, dz) = dirs[(di + shuffle) % 4];
            // (px, pz) is the axis perpendicular to the push direction.
            int px = dz, pz = dx;
            // Corner tiles of the side are skipped, so the mouth is never at a room corner.
            int lo = dx != 0 ? room.Z + 1 : room.X + 1;
            int hi = dx != 0 ? room.Z + room.H - 2 : room.X + room.W - 2;
            if (hi < lo) continue;
            int fx = dx > 0 ? room.X + room.W - 1 : room.X;
            int fz = dz > 0 ? room.Z + room.H - 1 : room.Z;
            int range = hi - lo + 1, offset = rng.Next(range);
            for (int k = 0; k < range; k++)
            {
                int s = lo + (offset + k) % range;
                int ex = dx != 0 ? fx : s, ez = dx != 0 ? s : fz;
                int mx = ex + dx, mz = ez + dz, ix = mx + dx, iz = mz + dz;
                if (level[ex, ez] != Tile.Floor) continue;
                bool fits = true;
                // Checks a 5x5 block: the mouth row plus three pocket rows and one margin row
                // deep, and 5 wide for 3 carved columns with a one-tile margin.
                for (int a = -1; a <= 3 && fits; a++)
                    for (int b = -2; b <= 2 && fits; b++)
                    {
                        int tx = ix + dx * a + px * b, tz = iz + dz * a + pz * b;
                        if (a == -1 && b == 0) continue; // the mouth, opened below
                        if (!SolidClear(level, tx, tz)) fits = false;
                    }
                if (!fits) continue;

                // 3 deep x 3 wide pocket
                var carved = new List<Vector2i>();
                for (int a = 0; a < 3; a++)
                    for (int b = -1; b <= 1; b++)
                    {
                        int tx = ix + dx * a + px * b, tz = iz + dz * a + pz * b;
                        level[tx, tz] = Tile.Floor;
                        // The pocket uses the room centre's height, so it is level with the mouth.
                        level.SetFloorHeight(tx, tz, roomH);
                        carved.Add(new Vector2i(tx, tz));
                    }
                level[mx, mz] = Tile.Floor;
                level.SetFloorHeight(mx, mz, roomH);
                level.Doors.Add(new Door { TileX = mx, TileZ = mz, KeyId = -1, Secret = true,
                    Color = GenericDoorColor, AlongX = dx != 0 });

                // a warm glow inside the pocket
                var light = level.TileCenter(ix + dx, iz + dz) + Vector3.UnitY * 3.6f;
                level.Lights.Add(new Light(light, new Vector3(1f, 0.9f, 0.55f) * 1.6f, 15f, -Vector3.UnitY));
                return carved;
            }
        }
        return null;
    }

    /// <summary>
    /// Carves a chamber two storeys above or below a room, reached by a lift set into
    /// the room's wall, and leaves a small stash of pickups in it.
    /// </summary>
    private static bool TryBuildElevator(Level level, Room room, int roomElev, Random rng)
    {
        // The chamber floor sits two storeys above or below the room floor.
        int targetElev = roomElev <= 1 ? roomElev + 2 : roomElev - 2;
        if (targetElev < 0 || targetElev > MaxStorey || Math.Abs(targetElev - roomElev) < 2) return false;
        float roomY = roomElev * StoreyStep, midY = targetElev * StoreyStep;

        ReadOnlySpan<(int dx, int dz)> dirs = [(1, 0), (-1, 0), (0, 1), (0, -1)];
        int shuffle = rng.Next(4);
        for (int di = 0; di < 4; di++)
        {
            var (dx, dz) = dirs[(di + shuffle) % 4];
            int px = dz, pz = dx;
            // The room's edge tile on this side (its centre line on the other axis).
            int fx = dx > 0 ? room.X + room.W - 1 : dx < 0 ? room.X : room.CX;
            int fz = dz > 0 ? room.Z + room.H - 1 : dz < 0 ? room.Z : room.CZ;
            int mx = fx + dx, mz = fz + dz;          // the lift tile, in the wall
            int cx = mx + dx, cz = mz + dz;          // the first chamber tile past the lift
            // The lift tile must be rock inside the two-tile border, so it never breaks into an
            // existing passage.
            if (!SolidClear(level, mx, mz)) continue;

            // The 4x4 chamber and a margin around it must be solid rock inside the map.
            bool fits = true;
            // Checks a 6x6 block: the chamber's 4x4 footprint plus one margin tile on every side.
            // The lift tile is the only gap allowed.
            for (int a = -1; a <= 4 && fits; a++)
                for (int b = -2; b <= 3 && fits; b++)
                {
                    if (a == -1 && b == 0) continue; // the lift tile itself
                    int tx = cx + dx * a + px * b, tz = cz + dz * a + pz * b;
                    if (!SolidClear(level, tx, tz)) fits = false;
                }
            if (!fits) continue;

            for (int a = 0; a <= 3; a++)
                for (int b = -1; b <= 2; b++)
                {
                    int tx = cx + dx * a + px * b, tz = cz + dz * a + pz * b;
                    level[tx, tz] = Tile.Floor;
                    level.SetFloorHeight(tx, tz, midY);
                }
            // The lift starts at the room's floor height.
            level[mx, mz] = Tile.Floor;
            // The chamber is carved at the target height, while the lift tile starts at the room
            // floor, matching Y0.
            level.SetFloorHeight(mx, mz, roomY);
            level.Elevators.Add(new Elevator { TileX = mx, TileZ = mz, RoomLX = fx, RoomLZ = fz,
                FarLX = cx, FarLZ = cz, Y0 = roomY, Y1 = midY, Pos = 0f, Target = 0f });

            var shaftPos = level.TileCenter(cx + dx, cz + dz) + Vector3.UnitY * 3.6f;
            level.Lights.Add(new Light(shaftPos, new Vector3(0.9f, 0.85f, 0.5f) * StoreyStep, 16, -Vector3.UnitY));

            // A small stash in the chamber: one health pack and two ammo packs.
            for (int p = 0; p < 3; p++)
            {
                // Offsets cover a = 0..3 and b = -1..2, exactly the carved 4x4 chamber, so pickups
                // never land in rock.
                int px2 = rng.Next(4), pz2 = rng.Next(4) - 1;
                var pos = level.TileCenter(cx + dx * px2 + px * pz2, cz + dz * px2 + pz * pz2);
                level.Pickups.Add(new Pickup { Position = pos + Vector3.UnitY * 0.8f,
                    Kind = p == 0 ? PickupKind.Health : PickupKind.Ammo, Amount = p == 0 ? 25 : 2 });
            }
            return true;
        }
        return false;
    }

    private readonly record struct SecretPayload(PickupKind Kind, float Amount, int Tier, int Slot);

    private static bool SolidClear(Level level, int x, int z)
        => x > 1 && z > 1 && x < level.Width - 2 && z < level.Height - 2 && level[x, z] == Tile.Solid;
}
