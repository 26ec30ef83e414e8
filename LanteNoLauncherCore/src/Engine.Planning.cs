namespace LanteNo.Launcher.Core;

public sealed partial class Engine
{
    /// What an existing client folder holds compared with the verified manifest.
    public sealed record ClientPreview(string Folder, SyncPlan Plan, InstallState State);

    /// Decide what must be downloaded (state file + files on disk). Read-only except the state
    /// file; call it again right before ApplyAsync, local state may have changed since CheckAsync.
    /// <param name="fullVerify">Re-hash every file (Repair)</param>
    public async Task<SyncPlan> PlanAsync(bool fullVerify,
        IProgress<EngineProgress>? progress = null, CancellationToken ct = default)
    {
        var folder = Config.InstallPath ?? throw new InvalidOperationException("No install folder chosen.");

        // A plan scanned by CheckAsync is used as-is exactly once: the scan was the slow part.
        // Repair scans afresh.
        if (!fullVerify && _checkedPlan is { } checkedPlan)
        {
            _checkedPlan = null;
            return checkedPlan;
        }
        // Also cleared on the Repair path, so an older plan cannot survive a full verify.
        _checkedPlan = null;

        var state = LoadState();
        var baseInfo = _manifest?.Manifest.Base
            ?? throw new InvalidOperationException("CheckAsync must succeed first.");
        var syncer = NewSyncer(folder, state);
        // Migration from launcher 1.0.x: a ready install of the same client that this launcher
        // has not adopted yet is checked by size once; every later scan is normal.
        var migrate = !fullVerify && !state.Migrated && state.Stage == InstallStage.Ready &&
            string.Equals(state.ClientSha256, baseInfo.SourceSha256, StringComparison.Ordinal);
        syncer.TrustSizeMatches = migrate;
        SyncPlan plan;
        try
        {
            var items = Items(out var omitted);
            plan = await syncer.PlanAsync(items, omitted, fullVerify || state.NeedsFullVerify, progress, ct);
        }
        catch (OperationCanceledException)
        {
            // Saved on cancel, so hashes recorded in the state before the cancel are not redone.
            TrySaveState(state); // the verified files do not have to be hashed again next time
            throw;
        }
        // Migrated is set only after the plan succeeded, so a failed scan tries the size-only
        // adoption again.
        if (migrate)
        {
            state.Migrated = true;
            _log.Info("Adopted an install made by launcher 1.0.x (size check only; Repair verifies every file).");
        }
        TrySaveState(state);
        return plan;
    }

    /// Preview without changing anything: what an existing client folder holds compared with
    /// the verified manifest this launcher is using. Nothing is downloaded, renamed, or
    /// written; the result is used only to ask for confirmation.
    public async Task<ClientPreview> PreviewExistingAsync(string folder,
        IProgress<EngineProgress>? progress = null, CancellationToken ct = default)
    {
        if (_manifest is not { SelfUpdateOnly: false })
            throw new InvalidOperationException("CheckAsync must succeed first.");
        folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        // The state file is read only when it exists, so the preview leaves nothing behind in the
        // folder.
        var state = File.Exists(Layout.StateFile(folder)) ? JsonStore.Load<InstallState>(Layout.StateFile(folder), _log) : new InstallState();
        var syncer = NewSyncer(folder, state);
        var items = Items(out var omitted);
        // The preview always hashes every file, whatever the state file says.
        var plan = await syncer.PlanAsync(items, omitted, true, progress, ct);
        _log.Info($"Existing client {folder}: {plan.ToFetch.Count} file(s) to update ({plan.BytesToDownload} bytes to download); nothing written yet.");
        return new ClientPreview(folder, plan, state);
    }

    /// Starts using an existing client that the player confirmed after reading its changes:
    /// null, or why the folder cannot be used.
    public string? AdoptExisting(ClientPreview preview)
    {
        // Checked again at confirm time, because the folder may have changed since the preview.
        var problem = ValidateExistingFolder(preview.Folder);
        if (problem != null)
            return problem;
        Config.InstallPath = preview.Folder;
        if (_exeDir != null)
            Config.LastExeDir = _exeDir;
        SaveConfig();
        preview.State.Stage = InstallStage.Syncing;
        preview.State.NeedsFullVerify = false; // the preview has already verified every file
        // FullVerifySinceUtcTicks is reset together with NeedsFullVerify, which the preview made
        // unnecessary.
        preview.State.FullVerifySinceUtcTicks = 0;
        SaveState(preview.State);
        PendingOwnFolder = null;
        // The preview's plan becomes the next plan to apply, so the folder is not scanned twice.
        _checkedPlan = preview.Plan;
        _log.Info("Install folder set to " + Config.InstallPath + " (reason: chosen; existing High Five client, checked file by file).");
        return null;
    }
}
