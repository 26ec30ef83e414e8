/*
 * Models the update manifest as immutable records that System.Text.Json maps to fixed JSON keys
 * through JsonPropertyName, so C# names can change without changing the format. A Manifest nests
 * the launcher build, a base set with a hashed index reference, a file list, sync rules and
 * optional variant groups, each offering options with their own file and omit lists. Members
 * marked required must be present in the JSON, or deserialization throws.
 */
using System.Text.Json.Serialization;

namespace LanteNo.Launcher.Core;

public sealed record Manifest
{
    /// <summary>
    /// Schema level this code targets; nothing in these records compares Schema against it.
    /// </summary>
    public const int SupportedSchema = 2;

    [JsonPropertyName("schema")] public required int Schema { get; init; }
    [JsonPropertyName("manifestVersion")] public required long ManifestVersion { get; init; }
    [JsonPropertyName("created")] public DateTimeOffset? Created { get; init; }
    [JsonPropertyName("launcher")] public required LauncherEntry Launcher { get; init; }
    [JsonPropertyName("base")] public required BaseInfo Base { get; init; }
    [JsonPropertyName("files")] public required List<FileEntry> Files { get; init; } = [];
    [JsonPropertyName("rules")] public required SyncRules Rules { get; init; } = new();
    /// <summary>
    /// No default, so a manifest without a variants key yields null rather than an empty list.
    /// </summary>
    [JsonPropertyName("variants")] public List<VariantGroup>? Variants { get; init; }
}

public sealed record VariantGroup
{
    [JsonPropertyName("id")] public required string Id { get; init; } = "";
    [JsonPropertyName("title")] public required string Title { get; init; } = "";
    [JsonPropertyName("description")] public string? Description { get; init; }
    [JsonPropertyName("default")] public required string Default { get; init; } = "";
    [JsonPropertyName("options")] public required List<VariantOption> Options { get; init; } = [];
}

public sealed record VariantOption
{
    [JsonPropertyName("id")] public required string Id { get; init; } = "";
    [JsonPropertyName("title")] public required string Title { get; init; } = "";
    /// <summary>
    /// Absent keys keep the empty-list default, but an explicit JSON null still sets null, so
    /// callers must handle null here and in Omit.
    /// </summary>
    [JsonPropertyName("files")] public List<FileEntry>? Files { get; init; } = [];
    [JsonPropertyName("omit")] public List<string>? Omit { get; init; } = [];
}

public sealed record LauncherEntry
{
    [JsonPropertyName("version")] public required string Version { get; init; } = "";
    [JsonPropertyName("url")] public required string Url { get; init; } = "";
    [JsonPropertyName("size")] public long Size { get; init; }
    [JsonPropertyName("sha256")] public required string Sha256 { get; init; } = "";
}

public sealed record BaseInfo
{
    [JsonPropertyName("sourceSha256")] public required string SourceSha256 { get; init; } = "";
    /// <summary>
    /// The placeholder fills IndexRef's own required members; because Index is required, a real
    /// value always replaces it when deserializing.
    /// </summary>
    [JsonPropertyName("index")] public required IndexRef Index { get; init; } = new() { Url = "", Sha256 = "" };
    [JsonPropertyName("fileCount")] public int FileCount { get; init; }
    [JsonPropertyName("totalSize")] public long TotalSize { get; init; }
}

public sealed record IndexRef
{
    [JsonPropertyName("url")] public required string Url { get; init; } = "";
    [JsonPropertyName("size")] public long Size { get; init; }
    [JsonPropertyName("sha256")] public required string Sha256 { get; init; } = "";
}
