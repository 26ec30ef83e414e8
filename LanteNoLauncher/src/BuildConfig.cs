using System.Reflection;
using LanteNo.Launcher.Core;

namespace LanteNo.Launcher;

/// <summary>
/// Reads per-build values the packager embeds as AssemblyMetadata tokens
/// (ManifestPublicKeyPrimary, ManifestPublicKeyBackup and DownloadHost).
/// A build without the tokens gets a blank host and no keys.
///
/// <para><see cref="Version"/> is the assembly version of the running executable, normalized to a
/// three-part value.</para>
/// </summary>
static class BuildConfig
{
    public static TrustConfig Trust()
    {
        List<byte[]> keys = [];
        foreach (var name in new[] { "ManifestPublicKeyPrimary", "ManifestPublicKeyBackup" })
        {
            var encoded = Metadata(name);
            if (encoded.Length is 0) continue;
            try
            {
                var key = Convert.FromBase64String(encoded);
                // Only 32-byte keys are kept; bad base64 or another length drops the token
                // silently, so zero to two keys result.
                if (key.Length == 32) keys.Add(key);
            }
            catch (FormatException) { }
        }
        return new(UrlPolicy.Production(Metadata("DownloadHost")), keys);
    }

    /// <summary>
    /// Read once; version 1.2 has Build -1 and becomes 1.2.0.
    /// </summary>
    public static Version Version { get; } = Normalize(Assembly.GetExecutingAssembly().GetName().Version);

    /// <summary>
    /// First matching attribute wins; a missing attribute or null value gives "".
    /// </summary>
    static string Metadata(string key)
        => Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == key)?.Value?.Trim() ?? "";

    /// <summary>Pad/truncate to major.minor.build; build is clamped at zero.</summary>
    static Version Normalize(Version? v) => v is not null
        ? new(v.Major, v.Minor, Math.Max(v.Build, 0))
        : new(0, 0, 0);
}
