using System.IO.Compression;

namespace FPS2.Tests;

/// <summary>The game itself, in a real window under Xvfb; one class, so one Xvfb at a time.</summary>
public class GameTests
{
    [Fact]
    public void SmokeRunRendersThreeFramesWithoutGlError()
    {
        var (code, output) = ProgramRunner.Run(ProgramRunner.NewFolder(), "",
            new() { ["FPS2_SMOKE"] = "1" }, underXvfb: true);

        Assert.Contains("SMOKE OK: rendered 3 frames, no GL error.", output);
        Assert.Equal(0, code);
    }

    [Fact]
    public void ScreenshotHoldsARenderedFrameWithStripedWalls()
    {
        string dir = ProgramRunner.NewFolder();
        string shot = Path.Combine(dir, "shot.png");
        // Level 16 of the game seed has striped walls; film grain off keeps its noise out of the
        // wall's brightness.
        File.WriteAllText(Path.Combine(dir, "settings.json"), "{\"FilmGrain\": false}");
        var (code, output) = ProgramRunner.Run(dir, "", new()
        {
            ["FPS2_SHOT"] = shot, ["FPS2_LEVEL"] = "16", ["FPS2_SETTINGS"] = Path.Combine(dir, "settings.json"),
        }, underXvfb: true);

        Assert.Equal(0, code);
        Assert.Contains("Screenshot saved: " + shot, output);
        var (width, height, rgb) = ReadPng(File.ReadAllBytes(shot));
        Assert.Equal((1280, 720), (width, height));
        Assert.True(rgb.Distinct().Count() > 1000, "the frame is nearly one colour");

        // The wall on the right of the spawn view: stripes darken every other band to 0.72, so
        // its brightness spreads about twice as wide (about 0.19 of the mean) as a plain wall's.
        var wall = new List<double>();
        for (int y = 200; y < 420; y++)
            for (int x = 900; x < 1250; x++)
            {
                int c = rgb[y * width + x];
                wall.Add(0.3 * (c >> 16 & 255) + 0.59 * (c >> 8 & 255) + 0.11 * (c & 255));
            }
        double mean = wall.Average();
        double spread = Math.Sqrt(wall.Average(v => (v - mean) * (v - mean))) / mean;
        Assert.True(spread > 0.14, $"the striped wall reads as plain (spread {spread:F3})");
    }

    // Reads the RGB PNG that Screenshot writes: one IDAT, filter 0 on every row.
    private static (int Width, int Height, List<int> Rgb) ReadPng(byte[] png)
    {
        int width = 0, height = 0;
        var idat = new MemoryStream();
        for (int at = 8; at < png.Length;)
        {
            int len = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(at));
            string type = System.Text.Encoding.ASCII.GetString(png, at + 4, 4);
            if (type == "IHDR")
            {
                width = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(at + 8));
                height = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(at + 12));
            }
            if (type == "IDAT") idat.Write(png, at + 8, len);
            at += 12 + len;
        }
        idat.Position = 0;
        var raw = new MemoryStream();
        using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
        var bytes = raw.ToArray();
        var pixels = new List<int>();
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                int o = y * (1 + width * 3) + 1 + x * 3;
                pixels.Add(bytes[o] << 16 | bytes[o + 1] << 8 | bytes[o + 2]);
            }
        return (width, height, pixels);
    }
}
