/*
 * Command-line updater that moves downloaded files from an update-cache folder into an
 * installation and restarts the application. Main allows a single instance through a named mutex,
 * reads the --update, --root, --log and --restart options, and switches logging to a daily file.
 * It then waits for or kills the target process and backs up the installed files the cache will
 * overwrite. Next, the cleanup service backs up and deletes files dropped from the manifests, and
 * the cache is copied over the install root. Finally, cache and backup are deleted and the app is
 * restarted. Any exception restores the backup over the install root and returns 1.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Serilog;

namespace Updater;

internal class Program
{
    internal const string ManifestFileName = "manifest.json";

    private static async Task<int> Main(string[] args)
    {
        Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
        var cleanupService = new CleanupUnusedFilesService(new FileSystemManager());
        // createdNew is false when another process already holds this name; the using keeps the
        // mutex alive until Main returns.
        using var mutex = new Mutex(true, "UpdaterSingleton", out var createdNew);

        if (!createdNew)
        {
            Log.Information("Updater is already running. The second instance will be ignored.");
            return 0;
        }

        // --update is required, and its value serves both as the process to wait for and as the
        // executable to restart. A missing value still exits with code 0.
        if (!GetValue(Array.IndexOf(args, "--update"), args, out string? appToRestart))
        {
            Log.Error("Usage instructions: updater.exe --update <application_name> [--root <path_to_installation>] [--log <path_to_log>] [--restart \"<command_arguments>]\"");
            return 0;
        }

        var logDir = GetValue(Array.IndexOf(args, "--log"), args, out string? dir) ? Path.GetFullPath(dir) : ".";
        // Without --root, the install root is derived from the updater's own base directory.
        var installRoot = GetValue(Array.IndexOf(args, "--root"), args, out string? root) ?
            Path.GetFullPath(root) : Directory.GetParent(AppContext.BaseDirectory)!.FullName;
        // The whole --restart value is passed as a single argument string to the restarted app.
        var cmdArgs = GetValue(Array.IndexOf(args, "--restart"), args, out string? cmd) ? cmd : string.Empty;

        var logPath = Path.Combine(logDir, "updater.log");
        // Logging is rebuilt once the log folder is known; until then only the console receives
        // messages. Files roll daily, up to 31 are kept, and each is capped at 1 GB without
        // rolling on size.
        Log.Logger = new LoggerConfiguration()
            .WriteTo.Console()
            .WriteTo.File(
                logPath,
                fileSizeLimitBytes: 1_073_741_824, // 1 GB
                rollOnFileSizeLimit: false,
                retainedFileCountLimit: 31,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                rollingInterval: RollingInterval.Day)
            .MinimumLevel.Debug()
            .CreateLogger();

        var updateCacheDir = Path.Combine(installRoot, "update-cache");
        var backupDir = Path.Combine(installRoot, "backup");

        try
        {
            WaitForAppToClose(appToRestart);

            Log.Information("💾 Creating backup...");
            // The backup must exist before cleanup and copying, because the catch block restores
            // from it.
            CreateBackup(updateCacheDir, installRoot, backupDir);

            // Files deleted here are copied into the same backup folder, so the restore also
            // brings them back.
            await cleanupService.Cleanup(installRoot, updateCacheDir, backupDir);

            Log.Information("🔄 Applying updates...");
            CopyAll(updateCacheDir, installRoot);

            Log.Information("🧹 Cleaning temporary folders...");
            // The backup is deleted only after all copying has succeeded; an earlier exception
            // skips this line and leaves the backup for the restore.
            TryDeleteDirectory(updateCacheDir);
            TryDeleteDirectory(backupDir);

            Log.Information("✅ Update successfully applied.");
            RestartApp(appToRestart, cmdArgs);
            return 0;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "❌ Update error");

            if (Directory.Exists(backupDir))
            {
                Log.Information("🔁 Restoring from backup...");
                CopyAll(backupDir, installRoot);
                Log.Information("✅ Restore completed.");
            }

            return 1;
        }
    }

    private static void CreateBackup(string updateCache, string baseDir, string backupDir)
    {
        Directory.CreateDirectory(backupDir);
        // Only installed files that a cache file will replace are backed up, keeping their
        // relative layout, e.g. cache/sub/a.dll backs up root/sub/a.dll.
        foreach (var file in Directory.GetFiles(updateCache, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(updateCache, file);
            var sourceFile = Path.Combine(baseDir, relative);
            if (File.Exists(sourceFile))
            {
                var backupPath = Path.Combine(backupDir, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(backupPath)!);
                File.Copy(sourceFile, backupPath, true);
                Log.Information("📦 Backup: {Relative}", relative);
            }
        }
    }

    private static void CopyAll(string sourceDir, string targetDir)
    {
        foreach (var file in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
        {
            var relativePath = Path.GetRelativePath(sourceDir, file);
            var targetFile = Path.Combine(targetDir, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(targetFile)!);
            File.Copy(file, targetFile, true);
            Log.Information("✅ {Relative}", relativePath);
        }
    }

    private static void WaitForAppToClose(string appPath)
    {
        // Processes are looked up by file name without extension, e.g. C:\app\App.exe gives "App".
        var processName = Path.GetFileNameWithoutExtension(appPath);
        var processes = Process.GetProcessesByName(processName);
        if (processes.Length == 0)
        {
            return;
        }

        Log.Information("⏳ Waiting for completion {ProcessName}...", processName);
        // Each matching process gets 5 seconds to exit and is then killed. A failure for one
        // process is logged as a warning instead of stopping the others.
        processes.AsParallel().ForAll(p =>
        {
            try
            {
                p.WaitForExit(5000);
                if (!p.HasExited)
                {
                    Log.Information("⚠️ Forcing termination {ProcessName}", processName);
                    p.Kill();
                    p.WaitForExit();
                }
            }
            catch (Exception ex)
            {
                Log.Warning("❌ Could not terminate {ProcessName}: {Message}", processName, ex.Message);
            }
        });

        // The process list is queried again after waiting; any survivor throws, which Main turns
        // into a restore and exit code 1.
        var left = Process.GetProcessesByName(processName);
        if (left.Length != 0)
        {
            Log.Warning("❌ Some processes are still running: {Count}", left.Length);
            throw new InvalidOperationException("Cannot safely update " + processName + ", some processes are still running.");
        }
    }

    private static void RestartApp(string appPath, string commandArguments)
    {
        if (File.Exists(appPath))
        {
            Log.Information("🚀 Restarting application: \"{AppPath}\" {CommandArguments}", appPath, commandArguments);
            // With UseShellExecute false the executable is started directly, and the argument
            // string is passed as given.
            Process.Start(new ProcessStartInfo
            {
                FileName = appPath,
                UseShellExecute = false,
                Arguments = commandArguments
            });
        }
        else
        {
            Log.Error("⚠️ Application file not found.");
        }
    }

    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "⚠️ Failed to delete {Path}", path);
        }
    }

    private static bool GetValue(int keyIndex, string[] args, [NotNullWhen(true)] out string? value)
    {
        // The value is the argument right after the key. An absent key (index -1) or a key given
        // as the last argument yields false; for example, ["--update","App.exe"] with index 0
        // yields "App.exe".
        if (keyIndex >= 0 && keyIndex + 1 < args.Length)
        {
            value = args[keyIndex + 1];
            return true;
        }

        value = null;
        return false;
    }
}
