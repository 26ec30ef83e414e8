using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LanteNo.Launcher.Core;

/// <summary>
/// The download host and exactly what may be fetched from it. The scheme is https in every
/// shipped build; loopback http is reachable ONLY through ForLoopbackTests.
/// </summary>
public sealed partial class UrlPolicy
{
    public string Scheme { get; }
    public string Host { get; }
    public int Port { get; }

    private UrlPolicy(string scheme, string host, int port)
    {
        Scheme = scheme;
        Host = host;
        Port = port;
    }

    public static UrlPolicy Production(string host)
    {
        // A host must match HostPattern, so an empty string, a single label, an IP-like value with
        // a port or any non-ASCII name is rejected here.
        if (string.IsNullOrEmpty(host) || !HostPattern().IsMatch(host))
            throw new LauncherException(ErrorKind.NotConfigured, $"Invalid download host '{host}'.");
        // The host is lowercased once, so later host comparisons match the stored form.
        return new UrlPolicy("https", host.ToLowerInvariant(), 443);
    }

    internal static UrlPolicy ForLoopbackTests(int port) => new("http", "127.0.0.1", port);

    public Uri ManifestUrl => new(
        Port == 443 && Scheme == "https" ? $"https://{Host}/manifest.json" : $"{Scheme}://{Host}:{Port}/manifest.json");

    /// <summary>An object key straight from the signed manifest ("objects/&lt;sha256&gt;").</summary>
    public Uri ObjectUrl(string key)
    {
        // Keys are 1 to 200 characters of letters, digits, '-', '.', '/' or '_', never rooted and
        // never containing "..", so resolving against the manifest URL cannot leave the host root.
        if (key.Length == 0 || key.Length > 200 || key[0] == '/' || key.Contains("..")
            || key.Any(c => !(char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '/' or '_')))
            throw new ForbiddenUrlException($"Bad object key '{key}'.");
        // The key resolves against the manifest URL, replacing "manifest.json"; the result is
        // checked again against scheme, host and port.
        var uri = new Uri(ManifestUrl, key);
        Check(uri);
        return uri;
    }

    public Uri Check(string url)
    {
        if (string.IsNullOrEmpty(url)) throw new ForbiddenUrlException("Empty URL.");
        // Anything a resolver could reinterpret differently from plain HTTP:
        // raw whitespace/control, '#' (fragment split), '@' (authority shift),
        // or '\\' (path separator in special schemes).
        foreach (var c in url)
        {
            // Everything at or below space (32) and above '~' (126) is rejected, so non-ASCII and
            // IDN text never reaches Uri parsing.
            if (c is <= (char)32 or > (char)126 or '#' or '@' or '\\')
                throw new ForbiddenUrlException($"Forbidden character in URL: {Show(url)}");
        }
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            throw new ForbiddenUrlException($"Not an absolute URL: {Show(url)}");
        Check(uri);
        return uri;
    }

    public void Check(Uri uri)
    {
        if (!uri.IsAbsoluteUri) throw new ForbiddenUrlException("Not an absolute URL.");
        if (!string.Equals(uri.Scheme, Scheme, StringComparison.Ordinal))
            throw new ForbiddenUrlException($"Scheme '{uri.Scheme}' is not allowed: {Show(uri.OriginalString)}");
        // IdnHost gives the punycode form, so the comparison works on ASCII only.
        if (!string.Equals(uri.IdnHost, Host, StringComparison.OrdinalIgnoreCase))
            throw new ForbiddenUrlException($"Host is not on the allowlist: {Show(uri.OriginalString)}");
        if (uri.Port != Port)
            throw new ForbiddenUrlException($"Port {uri.Port} is not allowed: {Show(uri.OriginalString)}");
        // UserInfo and fragment are checked on the parsed Uri as well, for Uri values that never
        // passed the character scan.
        if (uri.UserInfo.Length != 0 || uri.Fragment.Length != 0)
            throw new ForbiddenUrlException($"User info or fragment in URL: {Show(uri.OriginalString)}");
    }

    /// <summary>Logs stay human-readable: 120-character cut.</summary>
    private static string Show(string url) =>
        "'" + (url.Length > 120 ? url[..120] : url) + "'";

    /// <summary>ASCII hostname: at least two dot-separated labels of [A-Za-z0-9-], no leading/trailing hyphen.</summary>
    [GeneratedRegex("^[A-Za-z0-9]([A-Za-z0-9-]*[A-Za-z0-9])?(\\.[A-Za-z0-9]([A-Za-z0-9-]*[A-Za-z0-9])?)+$")]
    private static partial Regex HostPattern();
}
