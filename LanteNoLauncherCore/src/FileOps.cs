using System.IO;

namespace LanteNo.Launcher.Core;

/// <summary>
/// The one place a launcher-owned file is put in its final place (the protected
/// files and mods are "put in place only once verified AND while the game is
/// closed", each step atomic).
/// </summary>
public static class FileOps
{
    /// <summary>
    /// Atomic replace on the same volume, after the one-time read-only clear
    /// some installers leave behind. A target another
    /// process is holding is "the game is running", not a disk error.
    /// </summary>
    public static void Replace(string source, string target, string displayPath)
    {
        try
        {
            // GetDirectoryName of a rooted file path is non-null, and CreateDirectory is a no-op
            // when the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            var t = new FileInfo(target);
            // File.Move with overwrite fails on a read-only target, so the flag is cleared first;
            // a missing target is left alone.
            if (t.Exists && t.IsReadOnly) t.IsReadOnly = false;
            File.Move(source, target, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The lock probe runs only after a failure, so a held target becomes GameRunning and
            // anything else a disk error.
            if (IsLocked(target))
            {
                throw new LauncherException(
                    ErrorKind.GameRunning, displayPath + " is in use by another program.",
                    inner: ex);
            }
            throw Downloader.DiskError(ex, target);
        }
    }

    private static bool IsLocked(string path)
    {
        // A missing file cannot be held by anyone, so it is not reported as locked.
        if (!File.Exists(path)) return false;
        try
        {
            // FileShare.None fails with IOException while any other handle is open; an access
            // denial is a permission problem, not a lock.
            using var _ = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (IOException) { return true; }
        catch (UnauthorizedAccessException) { return false; }
    }
}
