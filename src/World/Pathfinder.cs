/*
 * Finds a shortest route between tiles with A* search over four neighbours, using unit step cost
 * and Manhattan distance. A tile is passable if it is floor and any door on it is not blocking,
 * and steps whose floor heights differ by more than 1.6 are refused. The result lists the tiles
 * after start through goal. It is empty when start equals goal and null when the goal is
 * impassable, unreachable, or the expansion budget runs out.
 */
using OpenTK.Mathematics;

namespace FPS2.World;

public static class Pathfinder
{
    static readonly int[] DX = [1, -1, 0, 0];
    static readonly int[] DZ = [0, 0, 1, -1];

    public static List<Vector2i>? FindPath(Level level, Vector2i start, Vector2i goal, int maxExpansions = 600)
    {
        if (start == goal) return [];
        if (!Walkable(level, goal.X, goal.Y)) return null;

        var open = new PriorityQueue<Vector2i, float>();
        var came = new Dictionary<Vector2i, Vector2i>();
        // gs holds the best known cost from start to each tile, and came holds the tile each one
        // was best reached from.
        var gs = new Dictionary<Vector2i, float>{ [start] = 0 };
        open.Enqueue(start, Heuristic(start, goal));
        int expanded = 0;
        while (open.Count > 0)
        {
            // PriorityQueue has no decrease-key step, so a tile can be queued several times. Older
            // entries are simply expanded again using the best cost in gs.
            var cur = open.Dequeue();
            if (cur == goal) return Reconstruct(came, cur, start);
            // Once the budget is used up the search returns null, even if a path exists farther
            // out.
            if (++expanded > maxExpansions) break;
            var curFloor = level.FloorHeightTile(cur.X, cur.Y);
            var curG = gs[cur];
            for (int i = 0; i < 4; i++)
            {
                int nx = cur.X + DX[i], nz = cur.Y + DZ[i];
                if (!Walkable(level, nx, nz)) continue;
                if (MathF.Abs(level.FloorHeightTile(nx, nz) - curFloor) > 1.6f) continue;
                var nx2 = new Vector2i(nx, nz);
                var g = curG + 1f;
                if (!gs.TryGetValue(nx2, out var old) || g < old)
                {
                    gs[nx2] = g; came[nx2] = cur;
                    open.Enqueue(nx2, g + Heuristic(nx2, goal));
                }
            }
        }
        return null;
    }

    static bool Walkable(Level level, int x, int z)
    {
        if (level[x, z] != Tile.Floor) return false;
        var d = level.DoorAt(x, z);
        return d == null || !d.IsBlocking;
    }

    /// <summary>
    /// For example, (0,0) to (3,-2) gives 5. This never overestimates with unit four-neighbour
    /// steps.
    /// </summary>
    static float Heuristic(Vector2i a, Vector2i b) => MathF.Abs(a.X - b.X) + MathF.Abs(a.Y - b.Y);

    static List<Vector2i> Reconstruct(Dictionary<Vector2i, Vector2i> came, Vector2i cur, Vector2i start)
    {
        var path = new List<Vector2i>();
        // The start tile itself is left out of the path.
        while (cur != start) { path.Add(cur); cur = came[cur]; }
        path.Reverse();
        return path;
    }
}
