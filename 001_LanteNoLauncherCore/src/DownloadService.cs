using System.Net.Http;
using System.Security.Cryptography;

namespace LanteNo.Launcher.Core;

/// <summary>
/// Verifying defaults to false, so ordinary byte progress needs only two arguments.
/// </summary>
public readonly record struct DownloadProgress(long BytesDone, long BytesTotal, bool Verifying = false);

/// <summary>
/// The base class receives the reason's enum name as its code, so renaming a DownloadError member
/// changes that code.
/// </summary>
public sealed class DownloadException(DownloadError reason, string message, Exception? inner = null)
    : LauncherException(reason.ToString(), message, inner)
{
    public DownloadError Reason { get; } = reason;
}
