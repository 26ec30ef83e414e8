using System.Diagnostics;
using System.Text.RegularExpressions;

namespace LanteNo.Launcher.Core;

public sealed partial class Engine
{
    /// Free space kept on the drive beyond what the game itself takes.
    public const long SafetyMarginBytes = 1024L * 1024 * 1024;

    /// <summary>
    /// Read-only: the constructor's options are used as given for the engine's whole lifetime.
    /// </summary>
    private readonly EngineOptions _options;
    private readonly ILog _log;
    private readonly Downloader _downloader;
    private readonly string _configFile;
    private VerifiedManifest? _manifest;
    private BaseIndex? _index;
    private SyncPlan? _checkedPlan;
    private string? _exeDir;
    private string? _exePath;

    public event Action<FileActivity>? Activity;

    public LauncherConfig Config { get; }
    public string? InstallPath => Config.InstallPath;
    public Manifest? Manifest => _manifest?.Manifest;

    public Downloader Downloader { get => _downloader; }

    public Engine(EngineOptions options)
    {
        _options = options;
        _log = options.Log;
        // The downloader is built once so the backoff swap below affects every later download.
        _downloader = new Downloader(options.Http, options.Trust.Urls, _log);
        if (options.Backoff != null)
            _downloader.Backoff = options.Backoff;
        _configFile = Path.Combine(options.ConfigDir, "config.json");
        // Loaded before anything else because every folder and manifest decision reads it.
        Config = JsonStore.Load<LauncherConfig>(_configFile, _log);
    }

    /// Fetches and verifies the manifest, loads the base index and decides what the player
    /// can do next.
    public async Task<EngineStatus> CheckAsync(CancellationToken ct = default)
    {
        // Without a key no manifest can be verified, so the check stops before any network access.
        if (_options.Trust.PublicKeys.Count == 0)
            throw new LauncherException(ErrorKind.NotConfigured,
                "No manifest public keys are compiled into this build.");

        // Cleared first so a failed check leaves no stale manifest, index or plan for Items,
        // Install or Repair to use.
        _manifest = null;
        _index = null;
        _checkedPlan = null;

        byte[] manifestRaw;
        try
        {
            // A local manifest source replaces the download; the network fetch is capped at 1 MiB.
            manifestRaw = _options.ManifestSource is { } localSource
                ? await localSource(ct)
                : await _downloader.GetSmallAsync(_options.Trust.Urls.ManifestUrl, ManifestVerifier.MaxEnvelopeBytes, ct);
        }
        catch (IOException ex) when (_options.ManifestSource != null)
        {
            // Only a local source turns an IOException into a configuration error; network read
            // errors fall through.
            throw new LauncherException(ErrorKind.NotConfigured,
                "Local test: the manifest file cannot be read: " + ex.Message, inner: ex);
        }
        catch (DownloadException ex) when (
            ex.Kind is ErrorKind.Offline or ErrorKind.ServerDown or ErrorKind.DownloadInterrupted)
        {
            // Without a ready install there is nothing to play offline, so the network error goes
            // up unchanged.
            if (!IsInstalled())
                throw;
            // Offline play: an installed client may start with the files it has.
            _log.Warn("Could not fetch the manifest (" + ex.Message + "); allowing Play with the installed files.");
            return new EngineStatus(NextStep.Play,
                L10n.T("Could not check for updates. You can still play.",
                    "Δεν ήταν δυνατός ο έλεγχος για ενημερώσεις. Μπορείτε να παίξετε κανονικά."));
        }
        // Verification is checked against the highest version already seen, so the stored
        // high-water mark keeps an older manifest from being accepted again.
        var v = ManifestVerifier.Verify(manifestRaw, _options.Trust, Config.HighestManifestVersion);
        var m = v.Manifest;
        _log.Info($"Manifest {m.ManifestVersion} verified (schema {m.Schema}, launcher {m.Launcher.Version}).");
        // The high-water mark only ever rises, and it is saved before the manifest is used.
        if (m.ManifestVersion > Config.HighestManifestVersion)
        {
            Config.HighestManifestVersion = m.ManifestVersion;
            SaveConfig();
        }
        _manifest = v;

        // If the version does not parse, published keeps its default value and no self-update is
        // offered.
        ManifestVerifier.TryParseVersion(m.Launcher.Version, out var published);
        if (published > _options.LauncherVersion)
        {
            // A local test manifest must match this exe, or the launcher would try to replace
            // itself with a different build.
            if (_options.ManifestSource != null)
                throw new LauncherException(ErrorKind.NotConfigured,
                    $"Local test: the manifest names launcher {published}, this exe is " +
                    $"{_options.LauncherVersion}. Build the test manifest from this exe.");
            return new EngineStatus(NextStep.SelfUpdate);
        }
        // Reaching this point means no newer launcher is published, so the earlier swap took
        // effect and the guard can go.
        if (Config.SelfUpdateAttempt != null)
        {
            Config.SelfUpdateAttempt = null; // replaced since; forget the loop guard
            SaveConfig();
        }
        // Checked only after the self-update branch, because a newer launcher is the only way to
        // read this schema.
        if (v.SelfUpdateOnly)
            throw new ManifestException(ManifestError.Invalid,
                "Manifest schema is newer than this launcher but no newer launcher is published.");

        // The variant check needs the index, and it runs before anything uses Choices or Items.
        // If either fails, the manifest is dropped with the index, so neither is used alone.
        try
        {
            _index = await LoadIndexAsync(m.Base, ct);
            ManifestVerifier.CheckVariantsAgainstBase(m, _index);
        }
        catch
        {
            _manifest = null;
            _index = null;
            throw;
        }
        foreach (var c in Choices)
            _log.Info("Setting " + c.Label + ".");

        // The order matters: a folder must exist before its drive is checked, and the drive before
        // its state file is read.
        if (Config.InstallPath == null)
            return new EngineStatus(NextStep.ChooseFolder);
        if (SavedDriveMissing)
            return new EngineStatus(NextStep.DriveMissing);
        if (LoadState().Stage != InstallStage.Ready)
            return new EngineStatus(NextStep.Install);
        var plan = await PlanAsync(false, null, ct);
        // A non-empty plan is kept so the next PlanAsync can reuse this scan instead of hashing
        // again.
        _checkedPlan = plan.IsEmpty ? null : plan;
        return new EngineStatus(plan.IsEmpty ? NextStep.Play : NextStep.Update);
    }

    /// The manifest's files as the launcher will handle them (variants already resolved).
    public IReadOnlyList<SyncItem> Items() =>
        Items(out _);

    /// Same as Items(), also reporting what the settings leave out.
    public IReadOnlyList<SyncItem> Items(out List<OmittedFile> omitted) =>
        Syncer.Merge(_index ?? throw new InvalidOperationException("CheckAsync must succeed first."),
            _manifest!.Manifest.Files, _manifest.Manifest.Rules, _options.Trust.Urls, Choices, out omitted);

    /// In-client settings with more than one option (empty before the manifest is verified).
    public IReadOnlyList<VariantChoice> Choices =>
        _manifest is { SelfUpdateOnly: false, Manifest: { } m } ? Variants.Resolve(m, Config.Variants) : [];

    /// What the game takes with the settings the player chose: the base, minus the omitted
    /// optional files (0 before the manifest is verified). The free-space checks use it.
    public long InstallSize
    {
        get
        {
            var b = _manifest?.Manifest.Base;
            if (b == null)
                return 0;
            // With no settings nothing is omitted, so the base size is the answer and Merge is
            // skipped.
            if (_index == null || Choices.Count == 0)
                return b.TotalSize; // no settings to resolve
            Items(out var omitted);
            // For example, a 10 GB base with 2 GB of omitted files gives 8 GB.
            return b.TotalSize - omitted.Sum(o => o.Size);
        }
    }
    /// Whether the game is running from the current folder, read fresh from Windows.
    public bool IsGameRunning()
    {
        var dir = Config.InstallPath;
        if (dir == null)
            return false;
        try
        {
            return _options.IsGameRunning(dir);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException
            or IOException or UnauthorizedAccessException)
        {
            _log.Warn("Could not check whether the game is running: " + ex.Message);
            // If the check fails, the game counts as not running, so it never blocks the player.
            return false;
        }
    }


    /// Remembers the player's option for one setting; false when it was already chosen.
    /// Changing a setting is not allowed while the game is running.
    public bool SetVariant(string groupId, string optionId)
    {
        var choice = Choices.FirstOrDefault(c => c.Group.Id == groupId)
            ?? throw new ArgumentException($"No setting '{groupId}' in the manifest.", nameof(groupId));
        var wanted = choice.Group.Options.FirstOrDefault(o => o.Id == optionId)
            ?? throw new ArgumentException($"Setting '{groupId}' has no option '{optionId}'.", nameof(optionId));
        // Picking the current option is a no-op, so config is not written and no running check is
        // made.
        if (wanted.Id == choice.Selected.Id)
            return false;
        if (IsGameRunning())
            throw new LauncherException(ErrorKind.GameRunning,
                choice.Group.Title + " not changed: the game is running from " + Config.InstallPath + ".");
        Config.Variants[groupId] = optionId;
        SaveConfig();
        // SaveConfig comes first: if it throws, the old plan and setting stay consistent.
        _checkedPlan = null; // the next check must see the new setting, not this verified plan
        _log.Info($"{choice.Group.Title}: {choice.Selected.Id} -> {wanted.Id}");
        return true;
    }

    /// Checks for a folder typed by the player (first run or new copy): null when it may be
    /// used, otherwise why not.
    public string? ValidateNewFolder(string path)
    {
        var rejected = InstallFolderPolicy.Reject(path, _exePath);
        if (rejected != null)
            return rejected;
        try
        {
            // The write probe runs before the space check so an unwritable folder gives that
            // reason, not a space one.
            InstallFolderPolicy.ProbeWritable(path);
            var size = InstallSize;
            // Before verification InstallSize is 0, so the free-space check is skipped.
            if (size > 0)
                EnsureFreeSpace(path, size + SafetyMarginBytes);
        }
        catch (LauncherException ex)
        {
            return UserMessages.For(ex);
        }
        return null;
    }

    /// Checks for a folder that already holds a client: null when it may be used,
    /// otherwise why not.
    public string? ValidateExistingFolder(string path)
    {
        var rejected = InstallFolderPolicy.RejectExisting(path);
        if (rejected != null)
            return rejected;
        try
        {
            InstallFolderPolicy.ProbeWritable(path);
            // Both the client root and its game folder must be writable, since updates write into
            // both.
            InstallFolderPolicy.ProbeWritable(Layout.GameDir(path));
        }
        catch (LauncherException)
        {
            // Any probe failure gives the same message for an existing client, whatever its cause.
            return InstallFolderPolicy.NotWritableExisting(path);
        }
        return null;
    }

    /// The game client folder the exe sits in (directly or in its system folder), or null.
    public static string? DetectClientFolder(string exePath)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(exePath));
        if (dir == null)
            return null;
        if (InstallFolderPolicy.LooksLikeClient(dir))
            return dir;
        // exe in the client's system folder
        var parent = Directory.GetParent(dir);
        // The exe counts as being in the client only when it sits directly in a folder named
        // "system" (any case).
        if (Path.GetFileName(dir).Equals("system", StringComparison.OrdinalIgnoreCase) &&
            parent != null && InstallFolderPolicy.LooksLikeClient(parent.FullName))
            return parent.FullName;
        return null;
    }

    /// When the launcher runs inside a game client folder, that folder becomes the install
    /// folder: a client this launcher finished (or the saved folder itself) is used at once,
    /// any other is only kept in PendingOwnFolder, to be checked file by file before anything
    /// is written there.
    /// <returns>Saved when the normal folder decision applies; problem then says why the
    /// own folder was not used, if one was found.</returns>
    public FolderSource UseOwnFolderIfClient(string exePath, out string? problem)
    {
        problem = null;
        // Reset on every call so a folder found on an earlier start is not checked again.
        PendingOwnFolder = null;
        var own = DetectClientFolder(exePath);
        if (own == null)
            return FolderSource.Saved;
        // Normalized so the case-insensitive comparisons with the saved path below match.
        var ownPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(own));

        problem = InstallFolderPolicy.RejectExisting(ownPath);
        if (problem != null)
        {
            _log.Warn("Launcher runs inside a client folder that cannot be used (" + ownPath + "): " + problem);
            return FolderSource.Saved;
        }

        var current = Config.InstallPath;
        bool ownReady = JsonStore.Load<InstallState>(Layout.StateFile(ownPath), _log).Stage == InstallStage.Ready;
        // Only a client this launcher finished, or the folder already saved, is used at once; any
        // other is only looked at.
        if (ownReady || string.Equals(current, ownPath, StringComparison.OrdinalIgnoreCase))
        {
            problem = ValidateExistingFolder(ownPath);
            if (problem != null)
            {
                _log.Warn("Launcher runs inside a client folder that cannot be used (" + ownPath + "): " + problem);
                return FolderSource.Saved;
            }
            if (!string.Equals(current, ownPath, StringComparison.OrdinalIgnoreCase))
            {
                _log.Info($"Launcher runs inside our client folder: {ownPath} (saved folder was {current ?? "none"}).");
                Config.InstallPath = ownPath;
                SaveConfig();
            }
            return FolderSource.OwnFolderKnown;
        }
        _log.Info($"Launcher runs inside a folder with game files: {ownPath} (saved folder is {current ?? "none"}); checking it before anything is written.");
        PendingOwnFolder = ownPath;
        return FolderSource.OwnFolderNew;
    }

    /// The client folder around the exe that still has to be checked before it is used.
    public string? PendingOwnFolder { get; private set; }

    /// Decides at start-up which folder the game uses: the client folder around the exe, the
    /// saved folder, the first-run screen, or a question when the launcher runs from another
    /// folder than last time.
    public FolderSource DecideFolder(string exePath, out string? problem, out FolderQuestion? question)
    {
        question = null;
        _exePath = Path.GetFullPath(exePath);
        _exeDir = Path.TrimEndingDirectorySeparator(Path.GetDirectoryName(_exePath)!);

        // The own client folder takes priority over the saved one and does not prompt the question
        // below.
        var own = UseOwnFolderIfClient(exePath, out problem);
        if (own != FolderSource.Saved)
        {
            RememberExeDir();
            return own; // the client folder is always the launcher's own folder
        }
        // Tested before the existence check, so a folder on an absent drive is not forgotten as if
        // deleted.
        if (SavedDriveMissing)
        {
            // The folder is on a drive that is not here right now: neither first run nor a reason
            // to ask. The caller's missing-drive question waits until the check has finished, so
            // the player is not asked twice (wait and retry, or install again elsewhere).
            _log.Info("The drive of the saved game folder " + Config.InstallPath + " is not available: the folder is kept.");
            return FolderSource.Saved;
        }
        var savedNow = Config.InstallPath;
        if (savedNow != null && !Directory.Exists(savedNow))
        {
            // The saved folder is gone: back to the first-run screen.
            _log.Info("The saved game folder " + savedNow + " is gone: back to the first-run screen.");
            // The state file is kept, so the player can point at the folder again and keep its
            // progress.
            ClearInstallFolder(removeState: false);
        }
        if (Config.InstallPath == null)
            return FolderSource.FirstRun;
        // Same exe folder as last time: the saved folder belongs to this launcher, so no question
        // is asked.
        if (string.Equals(Config.LastExeDir, _exeDir, StringComparison.OrdinalIgnoreCase))
            return FolderSource.Saved;

        // The suggested alternative is a LanteNo folder next to the exe.
        question = new FolderQuestion(Config.InstallPath, Path.Combine(_exeDir, "LanteNo"));
        _log.Info($"The launcher runs from {_exeDir} (last time: {Config.LastExeDir ?? "unknown"}) and the saved game folder is {Config.InstallPath}; asking which folder to use.");
        return FolderSource.NeedsAnswer;
    }

    /// The saved folder is on a drive that is not in the machine right now (card inserted only
    /// when needed, an external drive not plugged in): its files are kept, nothing is deleted.
    private bool SavedDriveMissing
    {
        get
        {
            var saved = Config.InstallPath;
            // Both tests are needed: a missing folder on a ready drive means the folder was
            // deleted, not that the drive is away.
            return saved != null && !Directory.Exists(saved) && !_options.DriveReady(saved);
        }
    }

    /// Applies the player's answer to the folder question: null, or why the new copy cannot
    /// go to the suggested folder.
    public string? AnswerFolderQuestion(FolderQuestion question, FolderAnswer answer)
    {
        switch (answer)
        {
            case FolderAnswer.UseSaved:
                // Keep the saved game.
                RememberExeDir();
                _log.Info("Player chose the existing game at " + question.SavedFolder + ".");
                return null;
            case FolderAnswer.InstallHere:
                // Before the index is loaded, only the name and path rules can be checked; client
                // detection needs the index.
                var target = _index == null
                    ? new DownloadTarget(question.NewFolderHere, ClientKind.None, InstallFolderPolicy.Reject(question.NewFolderHere, null))
                    : ResolveDownloadTarget(Path.GetDirectoryName(question.NewFolderHere)!);
                if (target.Problem is { } rejected)
                {
                    _log.Info($"A new copy cannot go to {target.Path}: {rejected}");
                    ClearInstallFolder(removeState: false); // the player may still pick another folder
                    return rejected;
                }
                _log.Info($"Player chose a new copy at {target.Path} ({target.Existing}).");
                // An existing High Five client is adopted and verified file by file; anything else
                // is a new install.
                SetInstallFolder(target.Path, target.Existing == ClientKind.HighFive);
                return null;
            default:
                _log.Info("Player chose to pick another folder.");
                ClearInstallFolder(removeState: false);
                return null;
        }
    }

    /// Puts a previously saved folder back.
    public void RestoreInstallFolder(string folder)
    {
        Config.InstallPath = folder;
        RememberExeDir();
        SaveConfig();
        _checkedPlan = null;
    }

    /// Remembers the exe's folder as the one that owns the install folder. Same folder as
    /// before, so repeated starts do not rewrite the config.
    private void RememberExeDir()
    {
        if (_exeDir == null || string.Equals(Config.LastExeDir, _exeDir, StringComparison.OrdinalIgnoreCase))
            return;
        Config.LastExeDir = _exeDir;
        SaveConfig();
    }


    public void LogStartup(string exePath, FolderSource source, string? reasonOverride = null)
    {
        // Only a pending own folder is named ahead of the saved folder, because it is not saved
        // yet.
        var folder = source == FolderSource.OwnFolderNew ? PendingOwnFolder : null;
        folder ??= Config.InstallPath ?? "none yet";
        var reason = reasonOverride ?? (source is FolderSource.OwnFolderNew or FolderSource.OwnFolderKnown ? "own client folder" : Config.InstallPath == null ? "to be chosen" : "saved");
        _log.Info($"Launcher {_options.LauncherVersion} started from {Path.GetFullPath(exePath)}; install folder {folder} (reason: {reason}); {Environment.OSVersion.VersionString}.");
    }

    /// Place for the game; by the first-run screen and from the folder screen. Resets any
    /// checked plan (the folder is part of it).
    public void SetInstallFolder(string path, bool existingClient = false)
    {
        // An existing client is checked by the existing-folder rules; a new folder is also checked
        // against the exe's path.
        var problem = existingClient
            ? InstallFolderPolicy.RejectExisting(path)
            : InstallFolderPolicy.Reject(path, _exePath);
        if (problem != null)
            throw new LauncherException(ErrorKind.FolderNotAllowed, "Folder rejected: " + path, problem);

        Config.InstallPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        if (_exeDir != null)
            Config.LastExeDir = _exeDir; // this launcher's folder owns the install folder now
        SaveConfig();
        _checkedPlan = null;

        // An existing client is verified file by file once; a new install is not.
        var state = LoadState();
        // Always set to Syncing, even when the state was Ready, so Play waits for the next sync in
        // this folder.
        state.Stage = InstallStage.Syncing;
        state.NeedsFullVerify = existingClient; // per-file verify once
        SaveState(state);

        _log.Info($"Install folder set to {Config.InstallPath} (reason: chosen; {(existingClient ? "existing client" : "new install")}).");
    }

    /// Forget the saved game and start over (first-run screen). Removing the state folder
    /// (the prepared download) is optional and on by default. With remember false the folder is
    /// cleared in memory only, so quitting at the choice screen leaves the saved folder in place.
    public void ClearInstallFolder(bool removeState = true, bool remember = true)
    {
        var dir = Config.InstallPath;
        Config.InstallPath = null;
        if (remember)
            SaveConfig();
        _checkedPlan = null;
        // With removeState false the prepared download stays, so picking the folder again can
        // resume it.
        if (dir != null && removeState)
            try
            {
                Directory.Delete(Layout.StateDir(dir), recursive: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _log.Warn("Could not remove " + Layout.StateDir(dir) + ": " + ex.Message);
            }
    }

}
