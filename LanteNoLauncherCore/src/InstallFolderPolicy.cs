namespace LanteNo.Launcher.Core;

/// <summary>
/// Which folders may hold the game. Every refusal is a sentence for the player, in their
/// language; null means the folder may be used.
/// </summary>
public static class InstallFolderPolicy
{
    /// <summary>Refusals that follow from the path alone: not a full path, a whole drive, or a
    /// folder Windows protects.</summary>
    public static string? RejectByName(string path)
    {
        string full;
        try
        {
            full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            full = "";
        }
        if (full.Length == 0 || !Path.IsPathRooted(path))
            return L10n.T($"\"{path}\" is not a folder. Choose a folder.", $"Το \"{path}\" δεν είναι φάκελος. Επιλέξτε φάκελο.");
        if (full.Equals(Path.GetPathRoot(full), StringComparison.OrdinalIgnoreCase))
            return L10n.T($"The game needs a folder of its own, not the whole drive {full}. Choose a folder.",
                $"Το παιχνίδι χρειάζεται δικό του φάκελο, όχι ολόκληρο τον δίσκο {full}. Επιλέξτε φάκελο.");
        var protectedFolders = new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86 }.Select(Environment.GetFolderPath).Where(f => f.Length > 0);
        if (protectedFolders.Any(f => IsSameOrInside(full, f)))
            return L10n.T($"Windows protects {full}. Choose a folder such as Documents.",
                $"Τα Windows προστατεύουν το {full}. Επιλέξτε έναν φάκελο όπως τα Έγγραφα.");
        return null;
    }

    /// <summary>A folder for a new install: allowed by name, and empty (the launcher's own exe
    /// aside) or already a client.</summary>
    public static string? Reject(string path, string? exePath)
    {
        var byName = RejectByName(path);
        if (byName != null || IsEmptyOrMissing(path, exePath) || LooksLikeClient(path) || File.Exists(Layout.StateFile(path)))
            return byName;
        return L10n.T($"The folder {path} is not empty. Choose an empty folder.",
            $"Ο φάκελος {path} δεν είναι άδειος. Επιλέξτε έναν άδειο φάκελο.");
    }

    /// <summary>A folder the player says holds a client: allowed by name, and there.</summary>
    public static string? RejectExisting(string path) =>
        RejectByName(path) ?? (Directory.Exists(path) ? null
            : L10n.T($"The folder {path} does not exist.", $"Ο φάκελος {path} δεν υπάρχει."));

    /// <summary>Creates the folder if needed and writes and deletes a probe file in it.</summary>
    public static void ProbeWritable(string path)
    {
        try
        {
            Directory.CreateDirectory(path);
            var probe = Path.Combine(path, ".launcher-probe-" + Guid.NewGuid().ToString("N"));
            File.WriteAllBytes(probe, []);
            File.Delete(probe);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            throw new LauncherException(ErrorKind.FolderNotWritable, $"Cannot write to {path}: {ex.Message}", path, ex);
        }
    }

    public static string NotWritableExisting(string path) =>
        L10n.T($"The launcher cannot write to {path}. Copy the client to a folder such as Documents and choose it there.",
            $"Ο launcher δεν μπορεί να γράψει στο {path}. Αντιγράψτε τον client σε έναν φάκελο όπως τα Έγγραφα και επιλέξτε τον από εκεί.");

    /// <summary>A Lineage 2 client folder: it has the game exe in its system folder.</summary>
    public static bool LooksLikeClient(string dir) => File.Exists(Layout.GameExe(dir));

    /// <summary>Missing, or empty but for the launcher's own exe.</summary>
    public static bool IsEmptyOrMissing(string path, string? exePath)
    {
        if (!Directory.Exists(path))
            return true;
        var exe = exePath == null ? null : Path.GetFullPath(exePath);
        try
        {
            return Directory.EnumerateFileSystemEntries(path)
                .All(e => string.Equals(Path.GetFullPath(e), exe, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false; // what cannot be listed is not known to be empty
        }
    }

    public static bool IsSameOrInside(string path, string folder)
    {
        var p = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var f = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        var prefix = f.EndsWith(Path.DirectorySeparatorChar) ? f : f + Path.DirectorySeparatorChar;
        return p.Equals(f, StringComparison.OrdinalIgnoreCase) || p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The player's own folders, Documents first, as Windows names them.</summary>
    public static IReadOnlyList<string> PersonalFolders() =>
    [
        .. new[] { Environment.SpecialFolder.MyDocuments, Environment.SpecialFolder.Desktop, Environment.SpecialFolder.UserProfile }
            .Select(Environment.GetFolderPath).Where(f => f.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase),
    ];

    /// <summary>Documents\LanteNo when its drive has the room; otherwise a Games\LanteNo folder on
    /// the fixed drive with the most free space that has it.</summary>
    public static string SuggestFolder(long bytesNeeded)
    {
        var home = Path.Combine(PersonalFolders().FirstOrDefault()
            ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanteNo");
        try
        {
            if (new DriveInfo(Path.GetPathRoot(Path.GetFullPath(home))!).AvailableFreeSpace >= bytesNeeded)
                return home;
            var roomy = DriveInfo.GetDrives()
                .Where(d => d.DriveType == DriveType.Fixed && d.IsReady && d.AvailableFreeSpace >= bytesNeeded)
                .OrderByDescending(d => d.AvailableFreeSpace).FirstOrDefault();
            return roomy == null ? home : Path.Combine(roomy.RootDirectory.FullName, "Games", "LanteNo");
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return home; // free space unknown: writing reports its own problem
        }
    }
}
