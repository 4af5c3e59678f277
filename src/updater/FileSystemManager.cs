/*
 * Implements IFileSystemManager by passing each call on to System.IO. CopyFile creates the
 * destination folder first and overwrites any existing file, so backing up the same path twice
 * does not fail.
 */
using System.Diagnostics.CodeAnalysis;

namespace Updater;

internal class FileSystemManager : IFileSystemManager
{
    public IEnumerable<string> EnumerateFiles(string directory, string searchPattern, SearchOption searchOption)
    {
        return Directory.EnumerateFiles(directory, searchPattern, searchOption);
    }

    public bool ExistsFile([NotNullWhen(true)] string? fileName) => File.Exists(fileName);

    public Task<string> ReadAllText(string fileName) => File.ReadAllTextAsync(fileName);

    public void CopyFile(string sourceFileName, string destFileName)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destFileName)!);
        File.Copy(sourceFileName, destFileName, true);
    }

    public void DeleteFile(string fileName) => File.Delete(fileName);
}
