/*
 * Lists the file operations the cleanup service needs, so that service works through this
 * interface instead of calling System.IO itself.
 */
using System.Diagnostics.CodeAnalysis;

namespace Updater;

internal interface IFileSystemManager
{
    IEnumerable<string> EnumerateFiles(string directory, string searchPattern, SearchOption searchOption);
    bool ExistsFile([NotNullWhen(true)] string? path);

    Task<string> ReadAllText(string fileName);

    void CopyFile(string sourceFileName, string destFileName);

    void DeleteFile(string fileName);
}
