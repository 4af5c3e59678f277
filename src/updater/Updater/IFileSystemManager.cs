using System.Diagnostics.CodeAnalysis;

namespace Updater;

internal interface IFileSystemManager
{
    IEnumerable<string> EnumerateFiles(string directory, string searchPattern, SearchOption searchOption);
    bool ExistsFile([NotNullWhen(true)] string? path);

    Task<string> ReadAllText(string fileName);

    void DeleteFile(string fileName);
}
