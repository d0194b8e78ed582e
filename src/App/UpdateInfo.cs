/*
 * Holds the update manifest that System.Text.Json reads, mapping lowercase JSON keys to these
 * properties. Missing strings stay empty, a missing channel defaults to "stable", and a missing
 * size stays null.
 */
using System.Text.Json.Serialization;

namespace M_Transparent;

internal sealed class UpdateInfo
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("url")]
    public string Url { get; set; } = string.Empty;

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = string.Empty;

    [JsonPropertyName("size")]
    public long? Size { get; set; }

    [JsonPropertyName("mandatory")]
    public bool Mandatory { get; set; }

    [JsonPropertyName("notes")]
    public string Notes { get; set; } = string.Empty;

    [JsonPropertyName("channel")]
    public string Channel { get; set; } = "stable";
}
