/*
 * Stores the graphics toggles as indented JSON, at the path from FPS2_SETTINGS or otherwise in an
 * FPS2 folder under application data. Load never returns null: a missing file, a null file or a
 * broken file all give default settings. Save errors are only printed.
 */
using System.Text.Json;

namespace FPS2.Engine;

public sealed class GraphicsSettings
{
    /// <summary>
    /// Every toggle defaults to on, and a key missing from the file keeps that default.
    /// </summary>
    public bool Bloom { get; set; } = true;
    public bool Fog { get; set; } = true;
    public bool FilmGrain { get; set; } = true;
    public bool ColorGrade { get; set; } = true;
    public bool NormalMaps { get; set; } = true;
}

public static class SettingsManager
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static string FilePath
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("FPS2_SETTINGS");
            if (!string.IsNullOrEmpty(env)) return env;
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FPS2");
            return Path.Combine(dir, "settings.json");
        }
    }

    public static GraphicsSettings Load()
    {
        try
        {
            string path = FilePath;
            if (!File.Exists(path)) return new GraphicsSettings();
            return JsonSerializer.Deserialize<GraphicsSettings>(File.ReadAllText(path)) ?? new GraphicsSettings();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Settings load failed: {ex.Message}");
            return new GraphicsSettings();
        }
    }

    public static void Save(GraphicsSettings s)
    {
        try
        {
            string path = FilePath;
            // The folder is created first so that a first save can succeed.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllText(path, JsonSerializer.Serialize(s, Options));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Settings save failed: {ex.Message}");
        }
    }
}
