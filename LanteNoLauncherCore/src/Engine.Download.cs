namespace LanteNo.Launcher.Core;

public sealed partial class Engine
{
    /// The folder a click on "Download the complete game" will use, before it downloads
    /// anything.
    /// <param name="Existing">What the folder holds (ClientKind.None when it is empty or missing).</param>
    /// <param name="Problem">Why the game cannot go there, or null.</param>
    public sealed record DownloadTarget(string Path, ClientKind Existing, string? Problem);

    /// Reads a folder and tells what kind of client it holds.
    public ClientDetection DetectClient(string folder)
    {
        var detection = ClientDetector.Classify(folder,
            _index ?? throw new InvalidOperationException("CheckAsync must succeed first."));
        _log.Info($"Folder {folder}: {detection.Kind} (data files with the base size {detection.SizeShare:P0}, " +
            $"sample {detection.HashesMatched}/{detection.Hashed} identical).");
        return detection;
    }

    /// A High Five client found below the folder, if any.
    public string? HighFiveBelow(string folder) =>
        ClientDetector.HighFiveBelow(folder,
            _index ?? throw new InvalidOperationException("CheckAsync must succeed first."));

    public DownloadTarget ResolveDownloadTarget(string folder) =>
        ResolveTarget(Path.Combine(folder, "LanteNo"));

    /// All checks for a folder typed by the player, by the path as typed: can the game be put
    /// there, or why not, and what does the folder hold.
    public DownloadTarget ResolveTarget(string folder)
    {
        var path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        var name = InstallFolderPolicy.RejectByName(path);
        if (name != null)
            return new DownloadTarget(path, ClientKind.None, name);
        if (InstallFolderPolicy.IsEmptyOrMissing(path, _exePath))
            return new DownloadTarget(path, ClientKind.None, null);
        var kind = DetectClient(path).Kind;
        if (kind is ClientKind.HighFive or ClientKind.Ours)
            return new DownloadTarget(path, kind, null); // a client can be completed, updated or used as it is
        return new DownloadTarget(path, kind, OtherFiles(path));
    }

    private static string OtherFiles(string folder) =>
        L10n.T("The folder " + folder + " already has other files in it. Choose another folder.",
            "Ο φάκελος " + folder + " έχει ήδη άλλα αρχεία. Επιλέξτε άλλον φάκελο.");

    /// The folder the first-run screen's "Download the complete game" writes to: the exe's
    /// folder when it holds no other files, else an LanteNo folder inside it, else the
    /// suggested folder. The first candidate without a problem wins.
    public DownloadTarget FirstRunTarget()
    {
        var exeDir = _exeDir ?? throw new InvalidOperationException("DecideFolder must run first.");
        var suggested = _options.SuggestFolder(InstallSize + SafetyMarginBytes);
        var candidates = new List<string> { suggested };
        // The exe folder is a candidate only when it is not a client and not inside a throwaway
        // folder.
        if (DetectClientFolder(_exePath!) == null &&
            !_options.ThrowawayFolders().Any(f => InstallFolderPolicy.IsSameOrInside(exeDir, f)))
            candidates.Insert(0, OwnEmptyFolder(exeDir) ? exeDir : Path.Combine(exeDir, "LanteNo"));
        string? problem = null;
        foreach (var candidate in candidates)
        {
            problem = FirstRunProblem(candidate);
            if (problem == null)
                return new DownloadTarget(Path.TrimEndingDirectorySeparator(Path.GetFullPath(candidate)),
                    ClientKind.None, null);
            _log.Info("The game cannot go to " + candidate + ": " + problem);
        }
        // Show the suggested folder's problem.
        return new DownloadTarget(suggested, ClientKind.None, problem);
    }

    /// Whether the exe's folder itself may hold the game: empty, not a drive root and not one
    /// of the player's personal folders.
    private bool OwnEmptyFolder(string folder) =>
        InstallFolderPolicy.IsEmptyOrMissing(folder, _exePath) &&
        !folder.Equals(Path.GetPathRoot(folder), StringComparison.OrdinalIgnoreCase) &&
        !_options.PersonalFolders().Any(f => string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(f)), folder, StringComparison.OrdinalIgnoreCase));

    /// Everything that could make a first-run download fail, so that another usable suggestion
    /// can be found before anything is written.
    private string? FirstRunProblem(string folder)
    {
        var problem = InstallFolderPolicy.RejectByName(folder);
        // The space check runs only when the name is allowed, since ??= keeps the first reason
        // found.
        problem ??= InstallSpaceShortfall(folder);
        if (problem != null)
            return problem;
        // Best-effort pre-check only; user content is never taken over automatically.
        if (!InstallFolderPolicy.IsEmptyOrMissing(folder, _exePath) && !InstallFolderPolicy.LooksLikeClient(folder))
            return OtherFiles(folder);
        return null;
    }

    /// The compressed size of every file of the chosen settings. 0 before the manifest is
    /// verified.
    public long DownloadSize =>
        _index != null && _manifest != null ? Items().Sum(i => i.Packed) : 0;

    /// Why a full install does not fit on the drive of path (null when it fits or the free
    /// space cannot be read).
    public string? InstallSpaceShortfall(string path)
    {
        var needed = InstallSize + SafetyMarginBytes;
        long free;
        try
        {
            free = _options.FreeSpace(path);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            // Free space is only advice here; if it cannot be read, the folder is not refused.
            return null; // real writing reports its own problem, this is only advice
        }
        if (free >= needed)
            return null;
        var drive = Path.GetPathRoot(Path.GetFullPath(path))!.TrimEnd('\\');
        _log.Info($"Not enough space on {drive} for a full install: {needed} bytes needed, {free} free.");
        return L10n.T($"Not enough free space on {drive} (the game needs about {Gb(needed)} GB, {Gb(free)} GB is free). Choose another folder.", $"Δεν υπάρχει αρκετός ελεύθερος χώρος στον {drive} (το παιχνίδι χρειάζεται περίπου {Gb(needed)} GB, ελεύθερα είναι {Gb(free)} GB). Επιλέξτε άλλον φάκελο.");
    }
}
