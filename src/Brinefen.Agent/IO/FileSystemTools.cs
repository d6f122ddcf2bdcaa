/*
 * Thin file wrapper: reading a missing file returns null instead of throwing, and writing can
 * create the parent directory first. Default is one shared instance.
 */
using Brinefen.Agent.DataModels.Interfaces.IO;

namespace Brinefen.Agent.IO.Tools;

public class FileSystemTools : IFileSystemTools
{
    public static FileSystemTools Default { get; } = new();

    public string? ReadAllText(string path) => File.Exists(path) ? File.ReadAllText(path) : null;

    public async Task WriteAllTextAsync(string path, string text, bool createDirectory)
    {
        if (createDirectory)
        {
            // Directory.CreateDirectory does nothing when the directory already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        }

        await File.WriteAllTextAsync(path, text);
    }
}
