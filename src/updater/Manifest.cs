/*
 * Holds the JSON form of a manifest.json file: product name and version, server base, and the file
 * entries whose paths the cleanup compares.
 */
using System.Text.Json.Serialization;

namespace Updater;

public class Manifest
{
    [JsonPropertyName("productVersion")]
    public string ProductVersion { get; set; }

    [JsonPropertyName("files")]
    public List<FileEntry> Files { get; set; }

    [JsonPropertyName("serverBase")]
    public string ServerBase { get; set; }

    [JsonPropertyName("productName")]
    public string ProductName { get; set; }
}
