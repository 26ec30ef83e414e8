using System.Text.Json.Serialization;

namespace LanteNo.Launcher.Core;

/// <summary>
/// What the launcher trusts for downloads: the allowed host and the public keys
/// a manifest must verify against.
/// </summary>
public sealed class TrustConfig
{
    /// <summary>
    /// Both values are stored as given; neither is copied nor checked here.
    /// </summary>
    public TrustConfig(UrlPolicy urls, IReadOnlyList<byte[]> publicKeys)
    {
        Urls = urls;
        PublicKeys = publicKeys;
    }

    /// <summary>The allowlisted host and scheme.</summary>
    public UrlPolicy Urls { get; }

    /// <summary>The trusted public keys.</summary>
    public IReadOnlyList<byte[]> PublicKeys { get; }
}
