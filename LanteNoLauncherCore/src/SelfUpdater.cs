namespace LanteNo.Launcher.Core;

/// <summary>
/// Swaps the launcher exe for a verified new one. Windows lets a running exe be renamed but not
/// overwritten, so the old copy steps aside as "&lt;exe&gt;.old" and the staged one
/// ("&lt;exe&gt;.new") takes its name. The suffixes keep both out of the sync's way.
/// </summary>
public static class SelfUpdater
{
    public static string NewPath(string exe) => exe + ".new";

    private static string OldPath(string exe) => exe + ".old";

    /// <summary>Puts the staged launcher in place; on failure the old one keeps its place.</summary>
    public static void Swap(string exe, string staged)
    {
        try
        {
            File.Move(exe, OldPath(exe), overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw Downloader.DiskError(ex, exe);
        }
        try
        {
            File.Move(staged, exe);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            File.Move(OldPath(exe), exe);
            throw Downloader.DiskError(ex, exe);
        }
    }

    /// <summary>At start-up: removes the old launcher a finished swap left behind. Best effort;
    /// the old copy may still be closing.</summary>
    public static void Cleanup(string exe)
    {
        try
        {
            File.Delete(OldPath(exe));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Tried again at the next start.
        }
    }

    /// <summary>Puts the old launcher back when the new one cannot be started.</summary>
    public static void Rollback(string exe)
    {
        if (File.Exists(OldPath(exe)))
            File.Move(OldPath(exe), exe, overwrite: true);
    }
}
