using System.Diagnostics;

namespace KSARS.Tests;

/// <summary>
/// Runs the host example as a child process (Harmony patches and the mod's baseline are
/// process-wide) and returns what it printed.
/// </summary>
internal static class HostRun
{
    internal static string Run(string[] args, params (string Name, string Value)[] environment)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
        foreach (string arg in args) start.ArgumentList.Add(arg);
        foreach (var (name, value) in environment) start.Environment[name] = value;
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output + error.Result;
    }

    /// <summary>The example scene as a user starts it, run once for every test that only reads it.</summary>
    internal static readonly Lazy<string> Example = new(() => Run([]));

    /// <summary>The example scene with the vehicle's velocity replaced (m/s along +y).</summary>
    internal static string Scene(double velocityY) => Scene($"vehicle Ship 149597870700 -20000000 0 0 {velocityY:R} 0");

    /// <summary>The example scene with the vehicle line replaced.</summary>
    internal static string Scene(string vehicle)
    {
        string path = Path.Combine(Path.GetTempPath(), $"ksars-scene-{Guid.NewGuid():N}.txt");
        File.WriteAllLines(path, File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "scene.txt"))
            .Select(line => line.StartsWith("vehicle ") ? vehicle : line));
        return path;
    }
}
