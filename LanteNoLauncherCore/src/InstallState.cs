using System.Text.Json.Serialization;

namespace LanteNo.Launcher.Core;

/// <summary>What an install folder remembers about itself (.launcher/state.json inside it).</summary>
public sealed class InstallState
{
    public InstallStage Stage { get; set; }

    /// <summary>A launcher 1.0.x install has been adopted by this launcher.</summary>
    public bool Migrated { get; set; }

    /// <summary>The base client the folder was last made ready for.</summary>
    public string? ClientSha256 { get; set; }

    /// <summary>The next scan hashes every file, whatever the cache says.</summary>
    public bool NeedsFullVerify { get; set; }

    /// <summary>When the full verify in progress began (0: none); hashes older than it are not trusted.</summary>
    public long FullVerifySinceUtcTicks { get; set; }

    /// <summary>Relative path → the hash taken of that file, valid while size and mtime match.</summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, CachedHash> HashCache { get; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed record CachedHash(long Size, long MtimeUtcTicks, string Sha256, long HashedUtcTicks);
