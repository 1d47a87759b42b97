using FPS2.Engine;

namespace FPS2.Tests;

/// <summary>
/// The save and settings files. These set FPS2_SAVE and FPS2_SETTINGS in this process, so they
/// share one class and run one after another.
/// </summary>
public class PersistenceTests
{
    /// <summary>
    /// Sets the variable only around body and restores the earlier value in finally, even when body
    /// throws; an earlier null removes the variable again.
    /// </summary>
    private static T WithEnv<T>(string name, string value, Func<T> body)
    {
        var old = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
        try { return body(); }
        finally { Environment.SetEnvironmentVariable(name, old); }
    }

    [Fact]
    public void SaveLoadGivesNullForAMissingOrCorruptFile()
    {
        string path = Path.Combine(ProgramRunner.NewFolder(), "save.json");

        Assert.Null(WithEnv("FPS2_SAVE", path, SaveManager.Load));
        // JSON cut off in the middle of a value must give null rather than an exception.
        File.WriteAllText(path, "{ \"LevelNumber\": 4, \"Health\": ");
        Assert.Null(WithEnv("FPS2_SAVE", path, SaveManager.Load));
    }

    [Fact]
    public void SettingsKeepWhatWasSavedAndDefaultTheRest()
    {
        // The sub folder does not exist yet, so Save has to create it before Load can read the
        // values back.
        string path = Path.Combine(ProgramRunner.NewFolder(), "sub", "settings.json");

        var loaded = WithEnv("FPS2_SETTINGS", path, () =>
        {
            SettingsManager.Save(new GraphicsSettings { Bloom = false, Fog = false });
            return SettingsManager.Load();
        });
        Assert.False(loaded.Bloom);
        Assert.False(loaded.Fog);
        Assert.True(loaded.FilmGrain);

        // A file naming only Bloom leaves every other setting at its default of true.
        File.WriteAllText(path, "{ \"Bloom\": false }");
        var partial = WithEnv("FPS2_SETTINGS", path, SettingsManager.Load);
        Assert.False(partial.Bloom);
        Assert.True(partial.Fog && partial.FilmGrain && partial.ColorGrade && partial.NormalMaps);

        // A file that is not JSON falls back to the defaults, so Bloom reads true again.
        File.WriteAllText(path, "not json");
        Assert.True(WithEnv("FPS2_SETTINGS", path, SettingsManager.Load).Bloom);
    }
}
