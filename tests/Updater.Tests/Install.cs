/*
 * Provides the test fixture: a throwaway install folder with the sample-app stub copied in,
 * helpers to write and read files, a manifest JSON builder, and a launcher for the built
 * Updater.dll as a child process. Tests run one at a time so that one test's updater process, or
 * the UpdaterSingleton mutex held by a test, cannot meet another test's run.
 */
using System.Diagnostics;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Updater.Tests;

/// <summary>An install folder in a temporary folder, with a copy of stubs/sample-app, deleted on Dispose.</summary>
public sealed class Install : IDisposable
{
    /// <summary>
    /// Each instance gets its own new temporary folder, so tests never share files.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("updater-test").FullName;

    public string App => Path.Combine(Root, "sample-app");

    /// <summary>
    /// Every install starts with exactly one entry, sample-app, which ShowsUsageWithoutUpdate
    /// relies on.
    /// </summary>
    public Install() => File.Copy(Path.Combine(AppContext.BaseDirectory, "sample-app"), App);

    public string Write(string relative, string text)
    {
        var path = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    public string Read(string relative) => File.ReadAllText(Path.Combine(Root, relative));

    /// <summary>
    /// Doubles backslashes so they form valid JSON escapes: lib\old.txt is written as lib\\old.txt
    /// and decodes back to lib\old.txt. With no arguments, the result is an empty files array.
    /// </summary>
    public static string ManifestJson(params string[] paths) =>
        "{\"productVersion\":\"1\",\"files\":[" + string.Join(",", paths.Select(p => $"{{\"path\":\"{p.Replace("\\", "\\\\")}\"}}")) + "]}";

    public string WaitFor(string relative, string text)
    {
        var path = Path.Combine(Root, relative);
        // Polls up to 100 times at 100 ms, so about 10 seconds, until the file exists and contains
        // the text. It reads afterwards anyway, so a missing file throws and wrong content fails
        // the caller's assertion.
        for (var i = 0; i < 100 && !(File.Exists(path) && File.ReadAllText(path).Contains(text)); i++)
        {
            Thread.Sleep(100);
        }

        return File.ReadAllText(path);
    }

    /// <summary>
    /// Runs from the test output folder with Root as the working directory, and with root and log
    /// both pointing at Root. Extra arguments follow the fixed ones.
    /// </summary>
    public (int Code, string Output) Update(string app, params string[] more) =>
        Run(AppContext.BaseDirectory, Root, ["--update", app, "--root", Root, "--log", Root, .. more]);

    /// <summary>Starts the built updater as users do, `dotnet Updater.dll args`, and waits for it.</summary>
    public static (int Code, string Output) Run(string updaterDir, string workingDir, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = workingDir, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(updaterDir, "Updater.dll"));
        foreach (var arg in args)
        {
            start.ArgumentList.Add(arg);
        }

        using var process = Process.Start(start)!;
        // Reads stdout to the end before WaitForExit, so a child that fills the pipe buffer cannot
        // deadlock the wait.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    public void Dispose() => Directory.Delete(Root, true);
}
