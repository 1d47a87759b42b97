/*
 * Defines the save data as plain properties and writes or reads it as JSON at one path. That path
 * comes from the FPS2_SAVE environment variable when set, or otherwise from an FPS2 folder under
 * the user's application data. Failures either way are printed to the console instead of thrown. A
 * failed save therefore leaves only a message, and Load returns null for a missing, unreadable or
 * invalid file.
 */
using System.Text.Json;

namespace FPS2.Engine;

public sealed class SaveState
{
    /// <summary>
    /// Fields absent from the JSON keep these initializers on load. A file without its own Version
    /// reads back as 2, and missing lists come back empty.
    /// </summary>
    public int Version { get; set; } = 2;
    public int Seed { get; set; }
    public int LevelNumber { get; set; }
    public float Health { get; set; }
    public List<WeaponSave> Weapons { get; set; } = new();
    public List<bool> Owned { get; set; } = new();
    public int WeaponIndex { get; set; }
    public float PosX { get; set; }
    public float PosY { get; set; }
    public float PosZ { get; set; }
    public float Yaw { get; set; }
    public List<int> KeysHeld { get; set; } = new();

    // Level state so reloading doesn't reset the current level.
    public List<MonsterSave> AliveMonsters { get; set; } = new();
    public List<bool> OpenDoors { get; set; } = new();
    public List<bool> TakenPickups { get; set; } = new();
    public List<ElevatorSave> Elevators { get; set; } = new();
    public List<int> Explored { get; set; } = new();
    public float LevelTime { get; set; }
}

public sealed class WeaponSave
{
    public int Ammo { get; set; }
    public int Reserve { get; set; }
}

public sealed class MonsterSave
{
    public int Id { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public float Health { get; set; }
}

public sealed class ElevatorSave
{
    public float Pos { get; set; }
    public float Target { get; set; }
}

public static class SaveManager
{
    public static string FilePath
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("FPS2_SAVE");
            if (!string.IsNullOrEmpty(env)) return env;
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FPS2");
            return Path.Combine(dir, "save.json");
        }
    }

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static void Save(SaveState state)
    {
        try
        {
            string path = FilePath;
            // GetFullPath lets an override that is a bare file name resolve against the working
            // directory, so its folder can be created.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllText(path, JsonSerializer.Serialize(state, Options));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Save failed: {ex.Message}");
        }
    }

    public static SaveState? Load()
    {
        try
        {
            string path = FilePath;
            if (!File.Exists(path)) return null;
            // A file holding only JSON null also yields null.
            return JsonSerializer.Deserialize<SaveState>(File.ReadAllText(path));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Load failed: {ex.Message}");
            return null;
        }
    }
}
