using System.Net;

namespace LanteNo.Launcher.Core;

/// <summary>
/// The one place an <see cref="HttpClient"/> is created for the updater.
/// </summary>
public static class HttpFactory
{
    /// <summary>
    /// The one socket configuration the launcher uses everywhere it talks to the network:
    /// no redirects, no automatic decompression and no cookies.
    /// </summary>
    public static SocketsHttpHandler CreateHandler() => new()
    {
        // A redirect succeeds below as the 3xx it is, and the caller decides.
        AllowAutoRedirect = false,
        // No code path here reads a decoded body, so decompression would only obscure what
        // the server actually sent.
        AutomaticDecompression = DecompressionMethods.None,
        // Requests never carry Cookies, so a stored one could only leak onto them.
        UseCookies = false,
        ConnectTimeout = TimeSpan.FromSeconds(15),
        PooledConnectionLifetime = TimeSpan.FromMinutes(10),
    };

    /// <summary>
    /// Same handler <see cref="CreateHandler"/> builds, with no overall timeout: the
    /// downloader applies its own stall timeout to each read.
    /// </summary>
    public static HttpClient Create() => new(CreateHandler())
    {
        Timeout = System.Threading.Timeout.InfiniteTimeSpan,
    };
}
