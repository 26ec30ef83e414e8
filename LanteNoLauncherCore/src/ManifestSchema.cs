using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanteNo.Launcher.Core;

/// <summary>
/// JSON model for a launcher release manifest. Two shapes:
/// the content manifest (game/ tree, signed by the launcher key, served from the CDN)
/// and the self manifest (launcher/ tree, signed by the updater key, served from
/// launcher.example.net). Field names are a wire contract — camelCase on the wire.
///
/// Path safety (rejecting ".." via <see cref="PathSafety"/>) is applied when entries are turned
/// into install-tree paths, not here, so a manifest can be parsed and inspected
/// offline without touching a filesystem.
/// </summary>
/// <remarks>
/// One <see cref="FileEntry"/> type serves both trees, so every field is strictly
/// optional toward the parser and the <see cref="ManifestVerifier"/> pass enforces the
/// tree's required fields (a content entry needs size/sha256/enc/object/packed; a self
/// entry needs sha256 + url). That keeps a self manifest's <c>sha256</c>+<c>url</c>
/// entry valid under the content shape while still rejecting a content entry missing
/// its object.
/// </remarks>
public sealed record FileEntry
{
    /// <summary>Game-relative path, forward slashes (e.g. "system/Lineage2.exe"). Content manifest only.</summary>
    public string Path { get; init; } = "";

    /// <summary>Plain byte size of the file. Content manifest only.</summary>
    public long Size { get; init; }

    /// <summary>Lower-case hex SHA-256 of the PLAIN file bytes (the install-tree check).</summary>
    public string Sha256 { get; init; } = "";

    /// <summary>Full https download URL — CDN-hosted asset, or the self manifest's per-file URL under the updater host.</summary>
    public string Url { get; init; } = "";

    /// <summary>Wire encoding: "gzip" (downloaded as store/<sha>.gz, decompressed) or "none" (raw). Content manifest only; null ⇒ "none".</summary>
    public string? Enc { get; init; }

    /// <summary>store/<sha> object name (lower-case hex SHA-256 of the PLAIN bytes). Content manifest only.</summary>
    public string? Object { get; init; }

    /// <summary>Downloaded (packed) byte size — verified before decompress-on-write. Content manifest only.</summary>
    public long? Packed { get; init; }

    /// <summary>True when the wire encoding is gzip.</summary>
    [JsonIgnore]
    public bool IsGzip => Enc == "gzip";
}

/// <summary>
/// The sync rule set carried only by the content manifest.
/// Paths are game-relative directories (forward slashes, no leading slash); matching
/// is OrdinalIgnoreCase.
/// </summary>
public sealed record SyncRules
{
    /// <summary>Present, possibly user-modified, keep forever (formerly grade="user").</summary>
    public List<string> KeepIfPresent { get; init; } = new();

    /// <summary>Known client content; anything present but not in the index is deleted.</summary>
    public List<string> DeleteExtras { get; init; } = new();

    /// <summary>Mods drop in unannounced — moved to quarantine/, never deleted. Null when absent.</summary>
    public List<string>? QuarantineUnknown { get; init; }
}

/// <summary>
/// The base index published with the game: every asset of the
/// current build — never updated, only replaced when the base changes.
/// </summary>
public sealed record BaseIndex
{
    /// <summary>Index format version; must be 1.</summary>
    public int Format { get; init; } = 1;

    /// <summary>One entry per game asset.</summary>
    public List<IndexEntry> Files { get; init; } = new();
}

/// <summary>
/// One asset in the base index. Wire shape matches a content <see cref="FileEntry"/>
/// quad plus the object reference; <see cref="Enc"/> defaults to "none" when elided.
/// </summary>
public sealed record IndexEntry
{
    /// <summary>Game-relative path, forward slashes.</summary>
    public string Path { get; init; } = "";

    /// <summary>Plain byte size (the drift probe compares this first — cheap).</summary>
    public long Size { get; init; }

    /// <summary>Lower-case hex SHA-256 of the plain bytes.</summary>
    public string Sha256 { get; init; } = "";

    /// <summary>store/<sha> object name.</summary>
    public string Object { get; init; } = "";

    /// <summary>Downloaded byte size.</summary>
    public long Packed { get; init; }

    /// <summary>Wire encoding, "gzip" or "none". Omitted on the wire ⇒ "none".</summary>
    public string Enc { get; init; } = "none";
}

/// <summary>
/// Detached-signature envelope: the canonical manifest bytes,
/// base64'd, plus a base64 Ed25519 signature over CanonicalMessage(payload).
/// </summary>
public sealed record ManifestEnvelope
{
    /// <summary>base64 of the canonical manifest bytes.</summary>
    public string Payload { get; init; } = "";

    /// <summary>base64 Ed25519 signature over CanonicalMessage(payload bytes).</summary>
    public string Sig { get; init; } = "";
}

/// <summary>
/// Shared JSON settings for manifest serialization.
/// </summary>
public static class ManifestJson
{
    /// <summary>Wire settings: camelCase, null-elided optionals, strict on parse.</summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        AllowDuplicateProperties = false,
        WriteIndented = true,
    };

    /// <summary>Same member names, no indentation — for the signed payload blob.</summary>
    public static readonly JsonSerializerOptions Compact = new(Options) { WriteIndented = false };
}
