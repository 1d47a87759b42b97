/*
 * Checks on the tile grid whether a level can be completed, mapping world positions to tiles by
 * flooring X and Z divided by 4. Validate repeats a flood fill from the spawn tile, treating doors
 * whose key is not yet held as walls and adding every key found in reach, until a pass finds no
 * new keys. ValidateOrder instead requires one exact key order. Both use Flood, a depth-first
 * search over floor tiles that refuses height steps above 1.6 unless the level marks the pair as a
 * lift link.
 */
using OpenTK.Mathematics;

namespace FPS2.World;

public static class LevelValidator
{
    /// <summary>Validation over the tile graph: spawn floor, key reachability, parallel locks, exit reachable.</summary>
    public static Result Validate(Level level)
    {
        // Floor rather than truncation keeps negative coordinates on the correct tile, e.g. X = -1
        // maps to tile -1 and X = 9.5 maps to tile 2.
        var spawnTX = (int)MathF.Floor(level.SpawnPos.X / 4f);
        var spawnTZ = (int)MathF.Floor(level.SpawnPos.Z / 4f);
        if (level[spawnTX, spawnTZ] != Tile.Floor)
            return new(false, "spawn is not on a floor tile");

        // Unlock loop: start closed, repeatedly grant keys reachable given current unlocks.
        var unlocked = new HashSet<int>();
        HashSet<(int, int)> reach;
        // The loop ends because the unlocked set only grows and is bounded by the number of
        // distinct key ids.
        while (true)
        {
            var blocked = new HashSet<(int, int)>();
            // Keyless doors are never walls.
            foreach (var d in level.Doors)
                if (!d.Keyless && !unlocked.Contains(d.KeyId))
                    blocked.Add((d.TileX, d.TileZ));
            reach = Flood(level, spawnTX, spawnTZ, blocked);
            int before = unlocked.Count;
            foreach (var k in level.Keys)
            {
                var tx = (int)MathF.Floor(k.Position.X / 4f);
                var tz = (int)MathF.Floor(k.Position.Z / 4f);
                if (reach.Contains((tx, tz))) unlocked.Add(k.KeyId);
            }
            // No new key this pass means reach is final and already includes every door that can
            // be opened.
            if (unlocked.Count == before) break;
        }

        // Keys are matched by id, so reaching any one key with a given id counts for every key
        // sharing that id.
        foreach (var k in level.Keys)
            if (!unlocked.Contains(k.KeyId)) return new(false, $"key {k.KeyId} unreachable (deadlock)");

        var exitTX = level.ExitTile.X; var exitTZ = level.ExitTile.Y;
        if (!reach.Contains((exitTX, exitTZ))) return new(false, "exit unreachable even after unlocking");

        return new(true, "ok");
    }

    /// <summary>Strict sequential check: the i-th key must be reachable WITHOUT any later doors,
    /// and exit must require ALL keys.</summary>
    public static bool ValidateOrder(Level level, int[] order)
    {
        var spawnTX = (int)MathF.Floor(level.SpawnPos.X / 4f);
        var spawnTZ = (int)MathF.Floor(level.SpawnPos.Z / 4f);
        if (level[spawnTX, spawnTZ] != Tile.Floor) return false;
        var exitTX = level.ExitTile.X; var exitTZ = level.ExitTile.Y;
        var unlocked = new HashSet<int>();
        // Runs one pass per key plus a final pass that only tests the exit once every listed key
        // is held.
        for (int i = 0; i <= order.Length; i++)
        {
            var blocked = new HashSet<(int, int)>();
            foreach (var d in level.Doors)
                if (!d.Keyless && !unlocked.Contains(d.KeyId)) blocked.Add((d.TileX, d.TileZ));
            var reach = Flood(level, spawnTX, spawnTZ, blocked);
            if (i == order.Length) return reach.Contains((exitTX, exitTZ));
            // Each pass enforces three rules: the i-th key must be in reach, the exit must not be,
            // and no later key may be. For order [2,5], pass 0 must reach key 2 but not key 5 or
            // the exit, pass 1 must reach key 5, and pass 2 must reach the exit.
            if (!KeyReachable(level, reach, order[i])) return false;
            if (reach.Contains((exitTX, exitTZ))) return false;
            for (int j = i + 1; j < order.Length; j++)
                if (KeyReachable(level, reach, order[j])) return false;
            unlocked.Add(order[i]);
        }
        return true;
    }

    /// <summary>
    /// Looks at every key with the id and succeeds if any of them lies on a reached tile.
    /// </summary>
    static bool KeyReachable(Level level, HashSet<(int, int)> reach, int keyId)
    {
        foreach (var k in level.Keys)
        {
            if (k.KeyId != keyId) continue;
            var tx = (int)MathF.Floor(k.Position.X / 4f);
            var tz = (int)MathF.Floor(k.Position.Z / 4f);
            if (reach.Contains((tx, tz))) return true;
        }
        return false;
    }

    static HashSet<(int, int)> Flood(Level l, int sx, int sz, HashSet<(int, int)> blocked)
    {
        var visited = new HashSet<(int, int)>();
        var stack = new Stack<(int, int)>();
        // The start tile is marked visited without the floor or blocked checks, so it is always in
        // the result.
        stack.Push((sx, sz)); visited.Add((sx, sz));
        Span<(int dx, int dz)> dirs = [(1, 0), (-1, 0), (0, 1), (0, -1)];
        while (stack.Count > 0)
        {
            var (x, z) = stack.Pop();
            var fh = l.FloorHeightTile(x, z);
            foreach (var (dx, dz) in dirs)
            {
                int nx = x + dx, nz = z + dz;
                if (l[nx, nz] != Tile.Floor) continue;
                if (blocked.Contains((nx, nz))) continue;
                bool liftLink = l.IsLiftLink(x, z, nx, nz);
                if (!liftLink && MathF.Abs(l.FloorHeightTile(nx, nz) - fh) > 1.6f) continue;
                // HashSet.Add returns false for a tile already seen, so each tile is pushed at
                // most once.
                if (visited.Add((nx, nz))) stack.Push((nx, nz));
            }
        }
        return visited;
    }

    public readonly record struct Result(bool Ok, string Reason);
}
