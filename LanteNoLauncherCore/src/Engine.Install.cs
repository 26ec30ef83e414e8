using System.Diagnostics;

namespace LanteNo.Launcher.Core;

public sealed partial class Engine
{
    /// Executes a plan returned by PlanAsync and marks the install ready.
    public async Task ApplyAsync(SyncPlan plan,
        IProgress<EngineProgress>? progress = null, CancellationToken ct = default)
    {
        var root = Config.InstallPath ?? throw new InvalidOperationException("No install folder chosen.");
        var baseInfo = _manifest?.Manifest.Base
            ?? throw new InvalidOperationException("CheckAsync must succeed first.");
        // The checked plan is dropped before applying, so a failed apply cannot be replayed from
        // the cache.
        _checkedPlan = null;
        InstallFolderPolicy.ProbeWritable(root);
        // A fixed 512 MiB margin is used here, lower than the 1 GiB safety margin for new
        // installs.
        EnsureFreeSpace(root, plan.BytesNeeded + 512L * 1024 * 1024);

        var state = LoadState();
        // Lowered from Ready before writing, so an interrupted update does not leave the install
        // marked playable.
        if (state.Stage == InstallStage.Ready && !plan.IsEmpty)
            state.Stage = InstallStage.Syncing;
        SaveState(state);
        try
        {
            await NewSyncer(root, state).ApplyAsync(plan, progress, ct);
        }
        finally
        {
            // Saved even on failure or cancel, so the progress recorded so far survives.
            TrySaveState(state);
        }
        // The exe is checked after a sync that reported success, because it can vanish from disk
        // even then.
        if (!File.Exists(Layout.GameExe(root)))
            throw new LauncherException(ErrorKind.AntivirusRemovedGame,
                "system\\L2.exe is missing right after the sync.", root);

        state.Stage = InstallStage.Ready;
        state.NeedsFullVerify = false;
        // Only a complete apply marks the install as adopted and ties it to this client hash.
        state.Migrated = true;
        state.ClientSha256 = baseInfo.SourceSha256;
        SaveState(state);
        _log.Info("Install is ready.");
    }

    /// Plans and applies in one go (install or update).
    public async Task InstallOrUpdateAsync(IProgress<EngineProgress>? progress = null, CancellationToken ct = default)
    {
        if (_manifest is not { SelfUpdateOnly: false })
            throw new InvalidOperationException("CheckAsync must succeed before installing.");
        var plan = await PlanAsync(false, progress, ct);
        await ApplyAsync(plan, progress, ct);
    }

    /// Re-hashes every file and replaces what differs.
    public async Task RepairAsync(IProgress<EngineProgress>? progress = null, CancellationToken ct = default)
    {
        if (_manifest is not { SelfUpdateOnly: false })
            throw new InvalidOperationException("CheckAsync must succeed before repairing.");
        _log.Info("Repair requested.");
        var plan = await PlanAsync(true, progress, ct);
        await ApplyAsync(plan, progress, ct);
    }

    private Syncer NewSyncer(string root, InstallState state) =>
        new(_downloader, root, state, _manifest!.Manifest.Rules, _log)
        {
            Activity = a => Activity?.Invoke(a),
            DownloadParallelism = _options.DownloadParallelism,
            HashParallelism = _options.HashParallelism,
            LocalObjectDir = _options.LocalObjectDir,
            RunningExe = _options.RunningExe,
            WritingFile = _options.WritingFile,
        };

    /// The base index named by the manifest: the cached copy when its hash still matches,
    /// otherwise downloaded again (older cached indexes are removed).
    private async Task<BaseIndex> LoadIndexAsync(BaseInfo baseInfo, CancellationToken ct)
    {
        var dir = Path.Combine(_options.ConfigDir, "index");
        // The file is named by the index hash, so a new index never overwrites a valid cached one.
        var file = Path.Combine(dir, baseInfo.Index.Sha256 + ".json.gz");
        try
        {
            // The cached file is trusted only when its bytes still hash to the manifest value.
            if (File.Exists(file) &&
                Hashing.Sha256(await File.ReadAllBytesAsync(file, ct)) == baseInfo.Index.Sha256)
                return IndexReader.Parse(await File.ReadAllBytesAsync(file, ct));
        }
        catch (IOException)
        {
            // an unreadable cache is simply downloaded again
        }

        var part = file + ".part";
        await _downloader.DownloadAsync(
            new DownloadRequest(new Uri(baseInfo.Index.Url), part, baseInfo.Index.Size, baseInfo.Index.Sha256), null, ct);
        // The .part rename makes sure only a fully downloaded and verified index takes the final
        // name.
        File.Move(part, file, overwrite: true);
        foreach (var old in Directory.EnumerateFiles(dir, "*.json.gz")
            .Where(f => !f.Equals(file, StringComparison.OrdinalIgnoreCase)))
            File.Delete(old);

        var index = IndexReader.Parse(await File.ReadAllBytesAsync(file, ct));
        // The count check catches an index that passes its hash but does not match the manifest's
        // base; such an index is not kept, so the cache never hands it out unchecked.
        if (index.Files.Count != baseInfo.FileCount)
        {
            File.Delete(file);
            throw new ManifestException(ManifestError.Invalid, "Base index file count does not match the manifest.");
        }
        return index;
    }

    /// Downloads the launcher the manifest names and swaps it in for the running exe.
    public async Task SelfUpdateAsync(string exePath,
        IProgress<EngineProgress>? progress = null, CancellationToken ct = default)
    {
        var entry = _manifest?.Manifest.Launcher
            ?? throw new InvalidOperationException("CheckAsync must succeed before self-update.");
        // The same hash twice means the swap did not take, so stopping here prevents an endless
        // update and restart loop.
        if (string.Equals(Config.SelfUpdateAttempt, entry.Sha256, StringComparison.Ordinal))
            throw new LauncherException(ErrorKind.NotConfigured,
                $"Launcher {entry.Version} was already installed but this exe still reports {_options.LauncherVersion}.");

        var staged = SelfUpdater.NewPath(exePath);
        _log.Info($"Updating launcher {_options.LauncherVersion} -> {entry.Version} from {entry.Url}.");
        await _downloader.DownloadAsync(
            new DownloadRequest(new Uri(entry.Url), staged + ".part", entry.Size, entry.Sha256),
            Relay(progress, p => new EngineProgress(Phase.UpdatingLauncher, p.BytesDone, p.BytesTotal, 0, 0, null)),
            ct);
        try
        {
            File.Move(staged + ".part", staged, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw Downloader.DiskError(ex, staged);
        }
        SelfUpdater.Swap(exePath, staged);
        // Written only after the swap, so a failed download does not block the next attempt.
        Config.SelfUpdateAttempt = entry.Sha256; // loop guard until the new exe reports itself
        SaveConfig();
        _log.Info("Launcher replaced; restarting.");
    }

    /// Starts the game from its own folder. A normal start runs it with the RunAsInvoker
    /// compatibility layer, so it never asks for administrator rights on its own; elevated is the
    /// player's "Start as administrator".
    public Process? Play(bool elevated)
    {
        var root = Config.InstallPath ?? throw new InvalidOperationException("No install folder chosen.");
        var exe = Layout.GameExe(root);
        if (!File.Exists(exe))
            throw new LauncherException(ErrorKind.AntivirusRemovedGame, exe + " is missing.", Layout.GameDir(root));
        var start = new ProcessStartInfo(exe) { WorkingDirectory = Layout.GameDir(root), UseShellExecute = elevated };
        if (elevated)
            start.Verb = "runas";
        else
            start.Environment["__COMPAT_LAYER"] = WithRunAsInvoker(Environment.GetEnvironmentVariable("__COMPAT_LAYER"));
        _log.Info($"Starting the game{(elevated ? " as administrator" : "")}: {exe}");
        try
        {
            return _options.StartProcess(start);
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode is 740 or 1223)
        {
            // 740: the game asks for elevation; 1223: the player declined the elevation prompt.
            throw new LauncherException(ex.NativeErrorCode == 740 ? ErrorKind.GameNeedsElevation : ErrorKind.ElevationCancelled,
                "The game could not be started: " + ex.Message, null, ex);
        }
    }

    /// Adds the RunAsInvoker compatibility layer to a layer list unless it is already there.
    internal static string WithRunAsInvoker(string? existing)
    {
        if (string.IsNullOrWhiteSpace(existing))
            return "RunAsInvoker";
        // Matching is by whole space-separated word and ignores case, so the layer is never added
        // twice.
        if (existing.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Any(layer => layer.Equals("RunAsInvoker", StringComparison.OrdinalIgnoreCase)))
            return existing;
        // For example, "HIGHDPIAWARE " becomes "HIGHDPIAWARE RunAsInvoker".
        return existing.TrimEnd() + " RunAsInvoker";
    }

    /// A finished install whose game exe is still there.
    public bool IsInstalled() =>
        Config.InstallPath != null && LoadState().Stage == InstallStage.Ready &&
        File.Exists(Layout.GameExe(Config.InstallPath));

    private void EnsureFreeSpace(string path, long needed)
    {
        long free;
        try
        {
            free = _options.FreeSpace(path);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return; // unknown free space: writing reports its own problem
        }
        if (free >= needed)
            return;
        var drive = Path.GetPathRoot(Path.GetFullPath(path))!.TrimEnd('\\');
        throw new LauncherException(ErrorKind.DiskFull, $"Need {needed} bytes on {drive}, {free} free.",
            $"drive {drive} ({Gb(needed)} GB needed, {Gb(free)} GB free)");
    }

    private static string Gb(long bytes) =>
        (bytes / (1024.0 * 1024 * 1024)).ToString("0.0");

    private InstallState LoadState() =>
        Config.InstallPath != null
            ? JsonStore.Load<InstallState>(Layout.StateFile(Config.InstallPath), _log)
            : new InstallState();

    private void SaveState(InstallState state)
    {
        // Callers must have an install folder set; with none it throws.
        var file = Layout.StateFile(Config.InstallPath!);
        try
        {
            JsonStore.Save(file, state);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw Downloader.DiskError(ex, file);
        }
    }

    private void TrySaveState(InstallState state)
    {
        try
        {
            SaveState(state);
        }
        catch (LauncherException ex)
        {
            _log.Warn("Could not save state: " + ex.Message);
        }
    }

    private void SaveConfig()
    {
        try
        {
            JsonStore.Save(_configFile, Config);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw Downloader.DiskError(ex, _configFile);
        }
    }

    private static IProgress<DownloadProgress>? Relay(IProgress<EngineProgress>? progress,
        Func<DownloadProgress, EngineProgress> map) =>
        progress == null ? null : new RelayProgress(p => progress.Report(map(p)));

    /// Passes reports straight through, without a synchronization context.
    private sealed class RelayProgress(Action<DownloadProgress> report) : IProgress<DownloadProgress>
    {
        public void Report(DownloadProgress value) => report(value);
    }
}
