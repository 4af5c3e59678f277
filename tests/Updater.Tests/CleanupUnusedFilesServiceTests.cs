/*
 * Tests for the cleanup of unused files, run on real temporary folders. The installed manifest is
 * compared with the manifest in update-cache, and files it lists that the cached manifest drops
 * are expected to be deleted. Each test lays out manifests and files through Install, runs the
 * Cleanup helper once, then checks which files still exist.
 */
namespace Updater.Tests;

/// <summary>The cleanup rules, through the real FileSystemManager on temporary folders.</summary>
public class CleanupUnusedFilesServiceTests
{
    /// <summary>
    /// Uses the same layout the updater uses: the cache is Root/update-cache and backups go to
    /// Root/backup.
    /// </summary>
    private static Task Cleanup(Install install) =>
        new CleanupUnusedFilesService(new FileSystemManager()).Cleanup(install.Root, Path.Combine(install.Root, "update-cache"), Path.Combine(install.Root, "backup"));

    [Fact]
    public async Task MatchesPathsAcrossSlashesAndCaseRelativeToEachManifest()
    {
        using var install = new Install();
        // The installed manifest uses backslashes and the cached one uses forward slashes in
        // another case. So lib\Kept.txt matches LIB/kept.TXT and stays, while lib\old.txt has no
        // match and goes.
        install.Write("manifest.json", Install.ManifestJson("lib\\Kept.txt", "lib\\old.txt"));
        install.Write("update-cache/manifest.json", Install.ManifestJson("LIB/kept.TXT"));
        // A plugin manifest is paired with update-cache/plugins/p/manifest.json. Its paths resolve
        // from its own folder, so y.dll means plugins/p/y.dll and the root y.dll stays.
        install.Write("plugins/p/manifest.json", Install.ManifestJson("x.dll", "y.dll"));
        install.Write("update-cache/plugins/p/manifest.json", Install.ManifestJson("x.dll"));
        string[] kept = [install.Write("lib/Kept.txt", ""), install.Write("plugins/p/x.dll", ""), install.Write("y.dll", "")];
        string[] removed = [install.Write("lib/old.txt", ""), install.Write("plugins/p/y.dll", "")];

        await Cleanup(install);

        Assert.All(kept, file => Assert.True(File.Exists(file), file));
        Assert.All(removed, file => Assert.False(File.Exists(file), file));
    }

    [Fact]
    public async Task SkipsPathsOutsideTheInstallAndManifestsWithNoInstalledCounterpart()
    {
        using var install = new Install();
        using var outside = new Install();
        var victim = outside.Write("victim.txt", "");
        // The path climbs out of Root via ".." into a sibling temporary folder. The empty cached
        // manifest drops it, yet the victim must survive.
        install.Write("manifest.json", Install.ManifestJson("../" + Path.GetFileName(outside.Root) + "/victim.txt"));
        install.Write("update-cache/manifest.json", Install.ManifestJson());
        // This cached manifest has no installed manifest at new/, and cleanup must pass over it
        // without failing.
        install.Write("update-cache/new/manifest.json", Install.ManifestJson());

        await Cleanup(install);

        Assert.True(File.Exists(victim));
    }
}
