using System.Diagnostics;

namespace FPS2.Tests;

/// <summary>Runs the built FPS2.dll the way a user does, in a folder of the test's own.</summary>
internal static class ProgramRunner
{
    private static readonly string Dll = typeof(FPS2.Engine.SaveManager).Assembly.Location;

    /// <summary>A new empty folder under the system's temp folder.</summary>
    public static string NewFolder()
    {
        string dir = Path.Combine(Path.GetTempPath(), "fps2-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Runs `dotnet FPS2.dll args` (under xvfb-run when asked) and returns its exit code and
    /// standard output. FPS2_* variables of the test process are not passed on, so only env sets
    /// them.
    /// </summary>
    public static (int Code, string Output) Run(string dir, string args, Dictionary<string, string>? env = null,
        bool underXvfb = false, int timeoutSeconds = 600)
    {
        var psi = new ProcessStartInfo
        {
            FileName = underXvfb ? "xvfb-run" : "dotnet",
            Arguments = (underXvfb ? "-a -s \"-screen 0 1920x1080x24\" dotnet " : "") + $"\"{Dll}\" {args}",
            WorkingDirectory = dir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var key in psi.Environment.Keys.Where(k => k.StartsWith("FPS2_")).ToList())
            psi.Environment.Remove(key);
        foreach (var (k, v) in env ?? new()) psi.Environment[k] = v;
        using var p = Process.Start(psi)!;
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(timeoutSeconds * 1000))
        {
            p.Kill(entireProcessTree: true);
            throw new TimeoutException($"FPS2 {args} ran over {timeoutSeconds}s");
        }
        p.WaitForExit();
        return (p.ExitCode, stdout.Result + stderr.Result);
    }
}
