using System.Net.Http;
using System.Security.Cryptography;

namespace LanteNo.Launcher.Core;

/// <summary>
/// Verifying defaults to false, so ordinary byte progress needs only two arguments.
/// </summary>
public readonly record struct DownloadProgress(long BytesDone, long BytesTotal, bool Verifying = false);

/// <summary>
/// One file to fetch: the bytes land in <see cref="PartPath"/> and must come to
/// <see cref="Size"/> bytes hashing to <see cref="Sha256"/>.
/// </summary>
public sealed record DownloadRequest(Uri Url, string PartPath, long Size, string Sha256);

/// <summary>
/// The base class receives the reason's enum name as its code, so renaming a DownloadError member
/// changes that code.
/// </summary>
public sealed class DownloadException(ErrorKind kind, DownloadError reason, string message, Exception? inner = null)
    : LauncherException(kind, message, reason.ToString(), inner)
{
    public DownloadError Reason { get; } = reason;
}
