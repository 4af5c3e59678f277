/*
 * Runs end-to-end tests of the updater. Each test prepares an install folder, starts the built
 * updater as a separate process and waits for it, then checks the exit code, the console output
 * and the files left behind. The tests cover copying update-cache over the install with a backup,
 * removing dropped files, stopping and restarting the app, restoring on failure, usage output and
 * the single-instance guard.
 */
using System.Diagnostics;

namespace Updater.Tests;

/// <summary>Each test starts the built updater as a process on a temporary install folder.</summary>
public class ProgramTests
{
    [Fact]
    public void AppliesTheUpdateInItsOwnFolderWithBackupAndLog()
    {
        using var install = new Install();
        // Copies the updater binaries and Serilog into the install so the updater runs from inside
        // the folder it updates.
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "Updater.*").Concat(Directory.GetFiles(AppContext.BaseDirectory, "Serilog*.dll")))
        {
            File.Copy(file, Path.Combine(install.Root, Path.GetFileName(file)));
        }

        install.Write("a.txt", "old");
        install.Write("update-cache/a.txt", "new");
        install.Write("update-cache/sub/c.txt", "added");

        // No root or log option is given, so the updater must fall back to its own folder. The app
        // name does not exist, so only a warning is expected.
        var (code, output) = Install.Run(install.Root, install.Root, "--update", "no-such-app");

        Assert.Equal(0, code);
        Assert.Contains("📦 Backup: a.txt", output);
        Assert.Equal("new", install.Read("a.txt"));
        Assert.Equal("added", install.Read("sub/c.txt"));
        // After success, both the cache and the backup folder must be gone.
        Assert.False(Directory.Exists(Path.Combine(install.Root, "update-cache")));
        Assert.False(Directory.Exists(Path.Combine(install.Root, "backup")));
        Assert.Contains("⚠️ Application file not found.", output);
        // The log must appear in the updater's own folder, since no log folder was passed.
        var log = Assert.Single(Directory.GetFiles(install.Root, "updater2*.log"));
        Assert.Contains("✅ Update successfully applied.", File.ReadAllText(log));
    }

    [Fact]
    public void RemovesFilesTheNewManifestDrops()
    {
        using var install = new Install();
        // The installed manifest lists lib/old.txt but the cached one does not, so it is the one
        // file expected to be removed.
        install.Write("manifest.json", Install.ManifestJson("lib/a.txt", "lib/old.txt"));
        install.Write("lib/a.txt", "old");
        install.Write("lib/old.txt", "old");
        install.Write("update-cache/manifest.json", Install.ManifestJson("lib/a.txt"));
        install.Write("update-cache/lib/a.txt", "new");

        var (code, output) = install.Update("app");

        Assert.Equal(0, code);
        Assert.Contains("🧹 Unused file removed: lib/old.txt", output);
        Assert.False(File.Exists(Path.Combine(install.Root, "lib/old.txt")));
        Assert.Equal("new", install.Read("lib/a.txt"));
    }

    [Fact]
    public void TerminatesTheAppWhenItDoesNotCloseWithin5Seconds()
    {
        using var install = new Install();
        install.Write("update-cache/a.txt", "new");
        // APP_SECONDS=30 is set so that, as this test expects, the app is still running when the
        // updater's 5-second wait ends.
        using var app = Process.Start(new ProcessStartInfo(install.App, "first") { Environment = { ["APP_SECONDS"] = "30" } })!;

        var watch = Stopwatch.StartNew();
        var (code, output) = install.Update(install.App, "--restart", "second");

        // The lower bound shows that the updater waited the 5 seconds; the upper bound shows that
        // it killed the app instead of waiting the 30.
        Assert.InRange(watch.Elapsed.TotalSeconds, 5, 20);
        Assert.Equal(0, code);
        Assert.Contains("⚠️ Forcing termination sample-app", output);
        Assert.True(app.HasExited);
        Assert.Equal("new", install.Read("a.txt"));
        // Waits for the restarted instance, which proves that the restart arguments replaced the
        // first run's "first".
        install.WaitFor("started.txt", "second");
    }

    [Fact]
    public void RestartsTheAppWithTheRestartArguments()
    {
        using var install = new Install();
        install.Write("update-cache/a.txt", "new");

        // "--updated 2.0" is passed as a single argument after the restart option.
        var (code, _) = install.Update(install.App, "--restart", "--updated 2.0");

        Assert.Equal(0, code);
        // The stub's file must hold the restart string exactly, followed by one newline.
        Assert.Equal("--updated 2.0\n", install.WaitFor("started.txt", "\n"));
    }

    [Fact]
    public void RestoresTheBackupAndExits1OnError()
    {
        using var install = new Install();
        install.Write("a.txt", "old");
        // The first run has no update-cache folder at all and must still exit with code 1.
        Assert.Equal(1, install.Update("app").Code); // no update-cache/

        // A plain file named d blocks the folder that update-cache/d/x.txt needs, forcing the
        // update to fail. Both a.txt and old.txt must then be restored to "old".
        install.Write("d", "a file where the update brings a folder");
        install.Write("old.txt", "old");
        install.Write("manifest.json", Install.ManifestJson("a.txt", "old.txt"));
        install.Write("update-cache/manifest.json", Install.ManifestJson("a.txt", "d/x.txt"));
        install.Write("update-cache/a.txt", "new");
        install.Write("update-cache/d/x.txt", "new");

        var (code, output) = install.Update("app");

        Assert.Equal(1, code);
        Assert.Contains("✅ Restore completed.", output);
        Assert.Equal("old", install.Read("a.txt"));
        Assert.Equal("old", install.Read("old.txt"));
    }

    [Fact]
    public void ShowsUsageWithoutUpdate()
    {
        using var install = new Install();

        // Runs with no arguments, so the updater prints usage and exits with code 0.
        var (code, output) = Install.Run(AppContext.BaseDirectory, install.Root);

        Assert.Equal(0, code);
        Assert.Contains("Usage instructions: updater.exe --update <application_name>", output);
        // Only sample-app remains, so a run without the update option writes no log, cache or
        // backup.
        Assert.Equal([install.App], Directory.GetFileSystemEntries(install.Root));
    }

    [Fact]
    public void ASecondInstanceChangesNothing()
    {
        using var install = new Install();
        install.Write("update-cache/a.txt", "new");
        // Holding the named mutex makes the updater behave as if another instance were already
        // running.
        using var mutex = new Mutex(true, "UpdaterSingleton", out _);

        var (code, output) = install.Update("app");
        // The mutex is released on this same thread, which must happen before it is disposed.
        mutex.ReleaseMutex();

        Assert.Equal(0, code);
        Assert.Contains("Updater is already running.", output);
        // The exit code is 0 and nothing was copied, while the cache is left untouched for a later
        // run.
        Assert.False(File.Exists(Path.Combine(install.Root, "a.txt")));
        Assert.True(File.Exists(Path.Combine(install.Root, "update-cache/a.txt")));
    }
}
