namespace FPS2.Tests;

/// <summary>Sound through OpenAL, with OpenAL Soft's wave backend as the device.</summary>
public class SoundTests
{
    [Fact]
    public void AudiotestPlaysIntoTheWaveBackend()
    {
        string dir = ProgramRunner.NewFolder();
        string wav = Path.Combine(dir, "device.wav");
        string conf = Path.Combine(dir, "alsoft.conf");
        File.WriteAllText(conf, $"[general]\ndrivers = wave\n[wave]\nfile = {wav}\n");

        var (code, output) = ProgramRunner.Run(dir, $"audiotest \"{dir}\"", new() { ["ALSOFT_CONF"] = conf });

        Assert.Equal(0, code);
        Assert.Contains("Audio: OpenAL ready.", output);
        var data = DataChunk(File.ReadAllBytes(wav));
        // Over 11 s of audiotest's sleeps the device records at least several seconds of frames.
        Assert.True(data.Length > 44100 * 2, $"only {data.Length} bytes recorded");
        Assert.Contains(data.ToArray(), b => b != 0);
    }

    // The bytes of the "data" chunk of a RIFF WAVE file.
    private static ReadOnlySpan<byte> DataChunk(byte[] wav)
    {
        for (int at = 12; at + 8 <= wav.Length;)
        {
            string id = System.Text.Encoding.ASCII.GetString(wav, at, 4);
            int len = BitConverter.ToInt32(wav, at + 4);
            if (id == "data") return wav.AsSpan(at + 8, Math.Min(len, wav.Length - at - 8));
            at += 8 + len + (len & 1);
        }
        throw new InvalidDataException("no data chunk");
    }
}
