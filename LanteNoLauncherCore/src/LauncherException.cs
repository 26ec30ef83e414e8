namespace LanteNo.Launcher.Core;

/// <summary>
/// Every failure the launcher expects. <see cref="Kind"/> picks the sentence the player reads
/// (<see cref="UserMessages"/>); <see cref="Detail"/> is the one part of it that may name the
/// drive or folder. The message itself is for the log only.
/// </summary>
public class LauncherException(ErrorKind kind, string message, string? detail = null, Exception? inner = null)
    : Exception(message, inner)
{
    public ErrorKind Kind { get; } = kind;

    /// <summary>Safe to show: a drive, a folder or a finished sentence, never a stack trace.</summary>
    public string? Detail { get; } = detail;
}

/// <summary>A manifest or base index that cannot be used.</summary>
public sealed class ManifestException(ManifestError error, string message, Exception? inner = null)
    : LauncherException(ErrorKind.ManifestInvalid, message, null, inner)
{
    public ManifestError Error { get; } = error;
}

/// <summary>A URL that leaves the allowed scheme, host or port (see <see cref="UrlPolicy"/>).</summary>
public sealed class ForbiddenUrlException(string message)
    : LauncherException(ErrorKind.ManifestInvalid, message);
