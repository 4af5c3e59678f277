/*
 * Holds one file entry of a manifest, mapping the lower-case JSON names onto Path, Hash and Url.
 */
using System.Text.Json.Serialization;

namespace Updater;

public class FileEntry
{
    [JsonPropertyName("path")]
    public string Path { get; set; }

    [JsonPropertyName("hash")]
    public string Hash { get; set; }

    [JsonPropertyName("url")]
    public string Url { get; set; }
}
