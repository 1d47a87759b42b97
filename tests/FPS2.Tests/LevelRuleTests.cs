using FPS2.World;
using OpenTK.Mathematics;

namespace FPS2.Tests;

/// <summary>The level rules that validate, stairs and the game rest on, on small hand-made levels.</summary>
public class LevelRuleTests
{
    // A 7x3 grid walled all round, with floor on row z = 1 from x = 1 to 5; spawn at x = 1 and
    // the exit at x = 5.
    private static Level Corridor()
    {
        var level = new Level(7, 3);
        for (int x = 1; x <= 5; x++) level[x, 1] = Tile.Floor;
        level.SpawnPos = level.TileCenter(1, 1);
        level.ExitTile = new Vector2i(5, 1);
        return level;
    }

    [Fact]
    public void ValidatorRejectsAWalledOffExit()
    {
        var level = Corridor();
        level[3, 1] = Tile.Solid;

        var r = LevelValidator.Validate(level);

        Assert.False(r.Ok);
        Assert.Equal("exit unreachable even after unlocking", r.Reason);
    }

    [Fact]
    public void ValidatorRejectsAKeyBehindItsOwnDoorAndAcceptsItInFront()
    {
        var level = Corridor();
        level.Doors.Add(new Door { TileX = 3, TileZ = 1, KeyId = 0 });
        var key = new KeyPickup { KeyId = 0, Position = level.TileCenter(4, 1) };
        level.Keys.Add(key);

        Assert.Equal("key 0 unreachable (deadlock)", LevelValidator.Validate(level).Reason);

        key.Position = level.TileCenter(2, 1);
        Assert.True(LevelValidator.Validate(level).Ok);
    }

    [Fact]
    public void MoveWithCollisionStopsAtWallsClosedDoorsAndHighLedges()
    {
        var level = Corridor();
        var start = level.TileCenter(1, 1);

        // Into the wall at z = 0: Z is refused while X still slides.
        var slid = level.MoveWithCollision(start, new Vector3(1f, 0, -3f), 0.4f);
        Assert.Equal(start.X + 1f, slid.X, 3);
        Assert.Equal(start.Z, slid.Z, 3);

        var door = new Door { TileX = 2, TileZ = 1, KeyId = -1 };
        level.Doors.Add(door);
        Assert.Equal(start.X, level.MoveWithCollision(start, new Vector3(2.5f, 0, 0), 0.4f).X, 3);
        door.Open = 1f;
        Assert.Equal(start.X + 2.5f, level.MoveWithCollision(start, new Vector3(2.5f, 0, 0), 0.4f).X, 3);

        level.SetFloorHeight(2, 1, Level.MaxStep + 0.5f);
        Assert.Equal(start.X, level.MoveWithCollision(start, new Vector3(2.5f, 0, 0), 0.4f).X, 3);
        level.SetFloorHeight(2, 1, Level.MaxStep - 0.5f);
        Assert.Equal(start.X + 2.5f, level.MoveWithCollision(start, new Vector3(2.5f, 0, 0), 0.4f).X, 3);
    }

    [Fact]
    public void PathfinderGoesAroundAWall()
    {
        // 5x5 open room with a wall across the middle row but for its last tile.
        var level = new Level(7, 7);
        for (int x = 1; x <= 5; x++)
            for (int z = 1; z <= 5; z++)
                level[x, z] = Tile.Floor;
        for (int x = 1; x <= 4; x++) level[x, 3] = Tile.Solid;

        var path = Pathfinder.FindPath(level, new Vector2i(1, 1), new Vector2i(1, 5));

        Assert.NotNull(path);
        Assert.Equal(new Vector2i(1, 5), path![^1]);
        Assert.Contains(new Vector2i(5, 3), path);
        Assert.DoesNotContain(path, t => level[t.X, t.Y] == Tile.Solid);
    }
}
