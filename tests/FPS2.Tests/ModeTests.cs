/*
 * Runs the built program once per command-line mode, each in its own new folder through
 * ProgramRunner, and checks its exit code, the lines it prints and the files it leaves behind. No
 * test shares state with another, so they can run in any order.
 */
using System.Text.RegularExpressions;

namespace FPS2.Tests;

/// <summary>Each command-line mode of Program.cs, run as a user runs it.</summary>
public class ModeTests
{
    [Fact]
    public void IconWritesPngAndIco()
    {
        string dir = ProgramRunner.NewFolder();
        var png = ProgramRunner.Run(dir, "icon icon.png 64");
        // The upper-case ICO extension still gets ICO output, as the ICONDIR check below shows.
        var ico = ProgramRunner.Run(dir, "icon ICON.ICO 32");

        Assert.Contains("Icon written: icon.png (64x64)", png.Output);
        Assert.Contains("Icon written: ICON.ICO (32x32)", ico.Output);
        byte[] pngSignature = { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A };
        Assert.Equal(pngSignature, File.ReadAllBytes(Path.Combine(dir, "icon.png"))[..8]);
        var icoBytes = File.ReadAllBytes(Path.Combine(dir, "ICON.ICO"));
        // ICONDIR: reserved 0, type 1 (icon), one image; the image itself is a PNG.
        Assert.Equal(new byte[] { 0, 0, 1, 0, 1, 0 }, icoBytes[..6]);
        // The first ICONDIRENTRY follows the 6-byte header, and its image offset is the 4-byte
        // field at byte 12 of that entry, so it is read at byte 18.
        int offset = BitConverter.ToInt32(icoBytes, 6 + 12);
        Assert.Equal(pngSignature, icoBytes[offset..(offset + 8)]);
    }

    [Fact]
    public void ValidateReportsEveryLevelOk()
    {
        var (code, output) = ProgramRunner.Run(ProgramRunner.NewFolder(), "validate 6");

        Assert.Equal(0, code);
        Assert.Contains("Validated 6 levels: 6 ok, 0 FAILED;", output);
        // Besides the summary, the report line for level 12 of that seed must say ordered.
        Assert.Contains("game seed 0x537 L12: ordered", output);
    }

    [Fact]
    public void StairsPrintsItsCensus()
    {
        var (code, output) = ProgramRunner.Run(ProgramRunner.NewFolder(), "stairs 4");

        Assert.Equal(0, code);
        Assert.Matches(@"Stair steps over 4 levels: \d+ steps", output);
        Assert.Contains("1.6-1.8u:", output);
        Assert.Contains("levels with <2 secret rooms (may drop a heavy weapon):", output);
    }

    [Fact]
    public void SimaiFindsEveryMonsterKillable()
    {
        var (code, output) = ProgramRunner.Run(ProgramRunner.NewFolder(), "simai");

        Assert.Equal(0, code);
        var m = Regex.Match(output, @"AI sim over (\d+) monsters: aggro=(\d+), engaged=(\d+), dealt-damage=(\d+), killable=(\d+)");
        Assert.True(m.Success, output);
        int total = int.Parse(m.Groups[1].Value);
        Assert.True(total > 0);
        // Group 5 is the killable count; it must equal the total, so a single monster that cannot
        // be killed fails the test.
        Assert.Equal(total, int.Parse(m.Groups[5].Value));
        Assert.True(int.Parse(m.Groups[3].Value) > 0, "no monster engaged");
    }

    [Fact]
    public void AudiotestWritesSixteenWavsWithoutADevice()
    {
        string dir = ProgramRunner.NewFolder();
        // An OpenAL Soft driver list naming no real backend: no device opens.
        var (code, output) = ProgramRunner.Run(dir, $"audiotest \"{dir}\"", new() { ["ALSOFT_DRIVERS"] = "none" });

        Assert.Equal(0, code);
        Assert.Contains("Synth: 16/16 sounds ok.", output);
        Assert.Contains("Audio: no device; sound disabled.", output);
        var wavs = Directory.GetFiles(dir, "sfx_*.wav");
        Assert.Equal(16, wavs.Length);
        Assert.All(wavs, w => Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(w)[..4])));
    }

    [Fact]
    public void MusictestWritesItsTracks()
    {
        string dir = ProgramRunner.NewFolder();
        var (code, output) = ProgramRunner.Run(dir, $"musictest \"{dir}\" 12345 2");

        Assert.Equal(0, code);
        Assert.Contains("Music: 2 track(s).", output);
        Assert.Matches(@"level 1\s+[\d.]+s .* ok", output);
        foreach (var name in new[] { "music_level1.wav", "music_level2.wav" })
            Assert.True(new FileInfo(Path.Combine(dir, name)).Length > 44100 * 2, name);
    }

    [Fact]
    public void SavetestRoundTripsTheCheckpoint()
    {
        // The exit code is ignored here; only the printed check lines count.
        var (_, output) = ProgramRunner.Run(ProgramRunner.NewFolder(), "savetest");

        Assert.Contains("[ok] checkpoint save → load round-trip preserves all fields", output);
        Assert.Contains("[ok] arsenals differ per level", output);
        Assert.Matches(@"\[ok\] invuln sphere on \d+/60 levels", output);
    }
}
