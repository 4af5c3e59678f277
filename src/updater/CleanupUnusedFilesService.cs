/*
 * Removes installed files that an older manifest listed but the downloaded manifest no longer
 * lists. For each manifest.json anywhere under the update cache, it reads the installed manifest
 * at the same relative path under the install root. It compares the two file lists by normalized
 * path, ignoring case. Each path found only in the installed list is copied into the backup
 * directory and then deleted. All disk access goes through the injected IFileSystemManager.
 */
using System.Text.Json;
using Serilog;

namespace Updater;

internal class CleanupUnusedFilesService
{
    private readonly IFileSystemManager _fileSystemManager;

    internal CleanupUnusedFilesService(IFileSystemManager fileSystemManager)
    {
        _fileSystemManager = fileSystemManager;
    }

    internal async Task Cleanup(string baseDir, string updateCache, string backupDir)
    {
        foreach (var remoteManifestPath in _fileSystemManager.EnumerateFiles(updateCache, Program.ManifestFileName, SearchOption.AllDirectories))
        {
            // Resolving against updateCache before taking the relative path turns an enumerated
            // cache/sub/manifest.json into sub/manifest.json, whatever form the enumeration
            // returned.
            var relativeFromCache = Path.GetRelativePath(updateCache, Path.GetFullPath(remoteManifestPath, updateCache));

            var localManifestPath = Path.Combine(baseDir, relativeFromCache);
            // A manifest that exists only in the cache has nothing to compare against, so it is
            // logged and skipped rather than treated as an error.
            if (!_fileSystemManager.ExistsFile(localManifestPath))
            {
                Log.Error("⚠️ Local manifest not found for {Relative}", relativeFromCache);
                continue;
            }

            var remoteJson = await _fileSystemManager.ReadAllText(remoteManifestPath);
            var localJson = await _fileSystemManager.ReadAllText(localManifestPath);

            var remoteManifest = JsonSerializer.Deserialize<Manifest>(remoteJson);
            var localManifest = JsonSerializer.Deserialize<Manifest>(localJson);

            if (remoteManifest == null || localManifest == null)
            {
                Log.Error("⚠️ Manifest read error: {Relative}", relativeFromCache);
                continue;
            }

            // The set is case-insensitive, so a new entry "Lib/A.dll" keeps an old entry
            // "lib\a.dll" from being deleted.
            var remoteSet = remoteManifest.Files
                .Select(f => NormalizePath(f.Path))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var localSet = localManifest.Files.Select(f => NormalizePath(f.Path));

            foreach (var relativeFile in localSet)
            {
                if (!remoteSet.Contains(relativeFile))
                {
                    // Entries are relative to their manifest's folder: an entry x.dll in
                    // sub/manifest.json resolves to baseDir/sub/x.dll.
                    string fullPath = Path.Combine(baseDir, Path.GetDirectoryName(relativeFromCache) ?? "", relativeFile);
                    // Entries such as "../../x" could resolve outside the install root; those are
                    // logged and never deleted.
                    if (!IsInsideDirectory(baseDir, fullPath))
                    {
                        Log.Error("⚠️ Skipping path outside the installation folder: {File}", relativeFile);
                        continue;
                    }

                    if (_fileSystemManager.ExistsFile(fullPath))
                    {
                        try
                        {
                            // The copy comes first so the file can be restored later; if it
                            // throws, the delete is skipped and only this file is logged.
                            _fileSystemManager.CopyFile(fullPath, Path.Combine(backupDir, Path.GetRelativePath(baseDir, fullPath)));
                            _fileSystemManager.DeleteFile(fullPath);
                            Log.Information("🧹 Unused file removed: {File}", relativeFile);
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex, "⚠️ Failed to delete {File}", relativeFile);
                        }
                    }
                }
            }
        }
    }

    private static bool IsInsideDirectory(string baseDir, string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        var root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
        var relative = Path.GetRelativePath(root, Path.GetFullPath(path));
        // The path counts as inside when the relative form does not climb with ".." and is not
        // rooted. For example, base C:\app and path C:\other\f give "..\other\f", so the result is
        // false.
        return relative != ".."
            && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            && !relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal)
            && !Path.IsPathRooted(relative);
    }

    private static string NormalizePath(params string[] pathParts)
    {
        // Splits every part on both slash kinds, drops empty segments and rejoins with the
        // platform separator, so "a\\b//c" and "a/b/c" compare equal. A leading slash is lost, so
        // "/x" becomes relative "x".
        return Path.Combine(pathParts.SelectMany(p => p.Replace("\\", "/").Split('/', StringSplitOptions.RemoveEmptyEntries)).ToArray());
    }
}
