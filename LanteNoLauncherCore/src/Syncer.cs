using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LanteNo.Launcher.Core;

/// <summary>
/// The readiness engine: compares the target with what is on disk and what the
/// install remembers, downloads what changed and puts it in place.
/// </summary>
/// <remarks>A downloaded object never replaces its destination until its length
/// and hash agree with the manifest.</remarks>
public sealed class Syncer
{
    /// <summary>The downloader that fetches each object.</summary>
    private readonly Downloader _downloader;
    private readonly string _gameRoot;
    /// <summary>What the install remembers, modified through a lock where the
    /// engine's workers share it.</summary>
    private readonly InstallState _state;
    private readonly SyncRules _rules;
    private readonly ILog _log;
    private int _hashed;

    /// <summary>Parallel downloads.</summary>
    public int DownloadParallelism { get; set; } = 4;
    public int HashParallelism { get; set; } = 2;

    /// <summary>Quick scans only: whether a size match whose (length, mtime)
    /// pair has no cache entry is trusted without hashing.</summary>
    public bool TrustSizeMatches { get; set; }

    /// <summary>LOCAL TEST: where downloaded objects already sit.</summary>
    public string? LocalObjectDir { get; set; }

    /// <summary>The launcher's own executable, if it lives under the root: that
    /// one is never deleted or quarantined.</summary>
    public string? RunningExe { get; set; }

    /// <summary>Files already hashed in the current run (the full-verify header
    /// reads this after the check).</summary>
    public int FilesHashed => _hashed;

    /// <summary>Who the engine reports per-file activity to (what it deletes,
    /// checks and downloads); null in tests. May be raised from a thread other
    /// than the caller's - consumers marshal it, as with the engine's progress
    /// reports.</summary>
    public Action<FileActivity>? Activity { get; set; }

    /// <summary>A callback the engine calls with a file's path once a packed
    /// object has written its first decoded bytes for that file.</summary>
    public Func<string, CancellationToken, Task>? WritingFile { get; set; }

    public Syncer(Downloader downloader, string root, InstallState state, SyncRules rules, ILog? log = null)
    {
        _downloader = downloader;
        _gameRoot = root;
        _state = state;
        _rules = rules;
        _log = log ?? NullLog.Instance;
    }

    private void Report(FileAction action, string path, long size, string logLine)
    {
        _log.Info(logLine);
        Activity?.Invoke(new FileActivity(action, path, size));
    }

    /// <summary>The target: the base index with the patch laid over it. Patch
    /// entries always win over the same path in the base.</summary>
    public static List<SyncItem> Merge(BaseIndex index, IReadOnlyList<FileEntry> patch,
        SyncRules rules, UrlPolicy urls)
        => Merge(index, patch, rules, urls, Array.Empty<VariantChoice>(), out _);

    /// <summary>The same, with the chosen variants: their omissions leave base files
    /// out, and their files are laid over the base like the patch's.</summary>
    public static List<SyncItem> Merge(BaseIndex index, IReadOnlyList<FileEntry> patch,
        SyncRules rules, UrlPolicy urls, IReadOnlyList<VariantChoice> choices,
        out List<OmittedFile> omitted)
    {
        // Paths are keyed case-insensitively, so a patch or variant entry that differs from a base
        // path only in letter case replaces that base entry rather than adding a second file.
        var byPath = new Dictionary<string, SyncItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in index.Files)
        {
            // Every manifest path is normalized before it becomes a key, so omissions, patch
            // entries and base entries compare in one form.
            var path = PathSafety.NormalizeWritable(f.Path, true);
            byPath[path] = new SyncItem(
                path, f.Size, f.Sha256, urls.ObjectUrl("files/" + f.Object),
                f.Object, f.Packed, f.Enc == "gzip", PathPattern.MatchesAny(rules.KeepIfPresent, path), false);
        }
        omitted = [];
        foreach (var choice in choices)
            foreach (var o in choice.Selected.Omit)
            {
                var path = PathSafety.NormalizeWritable(o, true);
                // An omission must name a base file still in the map. Omissions run before any
                // patch or variant file is added, so they never see those; naming the same path
                // twice throws on the second.
                if (!byPath.Remove(path, out var removed))
                    throw new ManifestException(ManifestError.Invalid, $"'{path}' is not a base file and cannot be omitted.");
                // Player-owned files are never left out by a setting, since removing them would
                // delete the player's own data.
                if (removed.KeepIfPresent) throw new ManifestException(ManifestError.Invalid,
                    $"'{path}' is a player-owned file and cannot be omitted.");
                omitted.Add(new OmittedFile(removed.Path, removed.Size, choice.Label));
            }
        void Add(FileEntry f)
        {
            var path = PathSafety.NormalizeWritable(f.Path, true);
            if (byPath.TryGetValue(path, out var existing))
                path = existing.Path;

            byPath[path] = new SyncItem(
                path, f.Size, f.Sha256, urls.Check(f.Url),
                f.IsGzip ? f.Object! : f.Sha256,
                f.IsGzip ? f.Packed!.Value : f.Size,
                f.IsGzip,
                PathPattern.MatchesAny(rules.KeepIfPresent, path),
                IsPatch: true);
        }
        foreach (var f in patch) Add(f);
        foreach (var choice in choices)
            foreach (var f in choice.Selected.Files)
                Add(f);

        // An omitted path that the patch or a variant brings back is not left out after all.
        omitted.RemoveAll(o => byPath.ContainsKey(o.Path));
        // The result is ordered by path, case-insensitively, so a plan and its log come out the
        // same from run to run whatever order the manifests used.
        return [.. byPath.Values.OrderBy(static i => i.Path, StringComparer.OrdinalIgnoreCase)];
    }

    public async Task<SyncPlan> PlanAsync(IReadOnlyList<SyncItem> items, bool fullVerify,
        IProgress<EngineProgress>? progress = null, CancellationToken ct = default)
        => await PlanAsync(items, Array.Empty<OmittedFile>(), fullVerify, progress, ct);

    /// <summary>Compares the install with the target, hashing what is on disk with
    /// SHA-256. Fills the plan only: <see cref="ApplyAsync"/> is for after the
    /// caller has showed the user the plan and got their confirmation.</summary>
    public async Task<SyncPlan> PlanAsync(IReadOnlyList<SyncItem> items, IReadOnlyList<OmittedFile> omitted,
        bool fullVerify, IProgress<EngineProgress>? progress = null, CancellationToken ct = default)
    {
        var plan = new SyncPlan
        {
            FullVerify = fullVerify,
            BaseTotalSize = items.Where(i => !i.IsPatch).Sum(i => i.Size)
        };
        var toHash = new List<(SyncItem item, string path, FileInfo info)>();
        _hashed = 0;
        long since = 0;
        if (fullVerify)
        {
            // The start of a full verify is stored in the install state and kept across cancelled
            // passes. A later pass then trusts only hashes taken after it.
            if (_state.FullVerifySinceUtcTicks == 0)
                _state.FullVerifySinceUtcTicks = DateTime.UtcNow.Ticks;
            since = _state.FullVerifySinceUtcTicks;
        }

        int filesTotal = items.Count;
        int filesDone = 0;
        foreach (var item in items)
        {
            // Progress is reported every 100 files during the cheap size pass, to keep the report
            // rate low on large installs.
            if (++filesDone % 100 == 0)
                progress?.Report(new EngineProgress(Phase.CheckingFiles,
                    0, 0, filesDone, filesTotal));
            var path = PathSafety.ResolveInside(_gameRoot, item.Path);
            var file = new FileInfo(path);
            if (!file.Exists)
            {
                Fetch(plan, item, 0, "missing");
                continue;
            }
            // A player file is checked only for presence: once it exists, its size and content are
            // never compared. A missing one is still fetched above.
            if (item.KeepIfPresent)
            {
                Report(FileAction.Kept, item.Path, file.Length,
                    $"File kept (player file): {item.Path}");
                continue;
            }
            if (file.Length != item.Size)
            {
                // A size change makes any cached hash for the path stale, so it is dropped.
                _state.HashCache.Remove(item.Path);
                Fetch(plan, item, file.Length, "size differs");
                continue;
            }
            var ticks = file.LastWriteTimeUtc.Ticks;
            // The cache is trusted only when length and mtime both match, and during a full verify
            // only when the hash was taken after the verify began.
            if (_state.HashCache.TryGetValue(item.Path, out var cached)
                && cached.Size == file.Length && cached.MtimeUtcTicks == ticks
                && (!fullVerify || cached.HashedUtcTicks >= since))
            {
                if (cached.Sha256 != item.Sha256)
                    Fetch(plan, item, file.Length, "content differs");
                continue;
            }
            if (!fullVerify && TrustSizeMatches)
            {
                // The hashed-at time is 0, below any full-verify start time, so a later full
                // verify never accepts this trusted entry without hashing the file.
                _state.HashCache[item.Path] = new CachedHash(file.Length, ticks, item.Sha256, 0);
                continue;
            }
            toHash.Add((item, path, file));
        }

        // Hash the misses, several at a time; the counters carry on from the
        // sizes-only phase.
        long hashTotal = toHash.Sum(h => h.item.Size);
        long hashDone = 0;
        // Every file not queued for hashing is already done, so the hashing counters start from
        // that count.
        filesDone = filesTotal - toHash.Count;
        var results = new ConcurrentDictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        var hashedAt = new ConcurrentDictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        progress?.Report(new EngineProgress(Phase.CheckingFiles, 0, hashTotal, filesDone, filesTotal));
        try
        {
        await Parallel.ForEachAsync(toHash, new ParallelOptions
        {
            MaxDegreeOfParallelism = HashParallelism, CancellationToken = ct
        }, async (h, token) =>
        {
            string? actual;
            try
            {
                actual = await Hashing.Sha256FileAsync(h.path, null, token);
                Interlocked.Increment(ref _hashed);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The file is there, but we cannot read it (held open by
                // another process, say): mark it as wrong so that it is
                // downloaded again. Never a reason to stop.
                _log.Warn($"Cannot read {h.item.Path} ({ex.Message}); it will be downloaded again.");
                actual = null;
            }
            // Stamp the moment BEFORE publishing the answer, so a cancelled
            // full pass only keeps answers that carry their own time.
            hashedAt[h.item.Path] = DateTime.UtcNow.Ticks;
            results[h.item.Path] = actual;
            if (actual == h.item.Sha256)
                Report(FileAction.CheckedOk, h.item.Path, h.item.Size,
                    $"File checked OK: {h.item.Path}");
            // The byte progress adds up manifest sizes, which equal the on-disk lengths here,
            // since only size matches are queued for hashing.
            var done = Interlocked.Add(ref hashDone, h.item.Size);
            var fd = Interlocked.Increment(ref filesDone);
            progress?.Report(new EngineProgress(Phase.CheckingFiles, done, hashTotal, fd, filesTotal));
        });
        }
        catch (OperationCanceledException)
        {
            // Every file whose hash finished keeps its answer in the cache, so
            // the next pass starts from it.
            foreach (var h in toHash)
                if (results.TryGetValue(h.item.Path, out var a) && a != null)
                    _state.HashCache[h.item.Path] =
                        new CachedHash(h.info.Length, h.info.LastWriteTimeUtc.Ticks, a, hashedAt[h.item.Path]);
            // This count includes unreadable files, which are not cached.
            _log.Info($"Scan stopped after {results.Count} of {toHash.Count} file(s) to hash; their hashes are kept.");
            throw;
        }
        foreach (var h in toHash)
        {
            // Every queued path has an entry here once the loop finishes without cancellation,
            // because a read failure stores null rather than throwing.
            var actual = results[h.item.Path];
            if (actual != null)
                _state.HashCache[h.item.Path] =
                    new CachedHash(h.info.Length, h.info.LastWriteTimeUtc.Ticks, actual, hashedAt[h.item.Path]);
            if (actual != h.item.Sha256)
                Fetch(plan, h.item, h.info.Length, actual == null ? "unreadable" : "content differs");
        }

        // A completed full verify owes this pass nothing further; a cancelled
        // one returns above and keeps the obligation for the next pass.
        _state.FullVerifySinceUtcTicks = 0;

        var expected = new HashSet<string>(items.Select(i => i.Path), StringComparer.OrdinalIgnoreCase);
        // Omitted paths count as known for quarantine, so a file left out by a setting is removed
        // as an omission, not quarantined. For deletion only the target counts.
        var keep = new HashSet<string>(expected.Concat(omitted.Select(o => o.Path)), StringComparer.OrdinalIgnoreCase);
        // Unknown program files are quarantined rather than deleted.
        plan.ToQuarantine.AddRange(FindExtras(_rules.QuarantineUnknown ?? new List<string>(), keep));
        // A path matched by both rule sets is only quarantined, never deleted as well.
        plan.ToDelete.AddRange(FindExtras(_rules.DeleteExtras, expected)
            .Where(p => !plan.ToQuarantine.Contains(p, StringComparer.OrdinalIgnoreCase)));
        foreach (var o in omitted)
            if (!expected.Contains(o.Path) && File.Exists(PathSafety.ResolveInside(_gameRoot, o.Path)))
                plan.ToRemove.Add(o);

        _log.Info(
            $"Scan ({(fullVerify ? "full" : "quick")}): {items.Count} files, {_hashed} hashed, " +
            $"{plan.ToFetch.Count} to fetch ({plan.BytesToDownload} bytes), {plan.ToDelete.Count} to delete, {plan.ToQuarantine.Count} to quarantine" +
            (omitted.Count == 0 ? "." : $", {omitted.Count} left out by a setting ({plan.ToRemove.Count} to remove)."));
        foreach (var f in plan.ToFetch.Take(200))
            _log.Info($"  to fetch: {f.Path} ({plan.Reasons[f.Path]})");
        if (plan.ToFetch.Count > 200)
            _log.Info($"  ... and {plan.ToFetch.Count - 200} more");
        foreach (var d in plan.ToDelete)
            _log.Info($"  to delete: {d}");
        foreach (var q in plan.ToQuarantine)
            _log.Info($"  to quarantine (unknown program file): {q}");
        foreach (var o in plan.ToRemove)
            _log.Info($"  to remove ({o.Because}): {o.Path}");

        return plan;
    }

    private static void Fetch(SyncPlan plan, SyncItem item, long existingSize, string reason)
    {
        plan.ToFetch.Add(item);
        plan.ExistingSizes[item.Path] = existingSize;
        plan.Reasons[item.Path] = reason;
    }

    /// <summary>Files on disk under the rules' patterns that the target does not
    /// own; launcher files and the running launcher are never among them.</summary>
    private IEnumerable<string> FindExtras(IEnumerable<string> patterns, HashSet<string> ours)
    {
        var extras = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var exe = RunningExe == null ? null : Path.GetFullPath(RunningExe);
        foreach (var pattern in patterns)
        {
            var folder = PathPattern.Folder(pattern);
            // A pattern without a folder part scans from the install root.
            var dir = folder.Length == 0
                ? _gameRoot : PathSafety.ResolveInside(_gameRoot, folder);
            if (!Directory.Exists(dir)) continue;
            var scope = PathPattern.IsFolderPattern(pattern)
                ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            foreach (var full in Directory.EnumerateFiles(dir, "*", scope))
            {
                // Relative paths use forward slashes, so they compare with manifest paths and the
                // patterns.
                var rel = Path.GetRelativePath(_gameRoot, full).Replace('\\', '/');
                if (ours.Contains(rel) || PathSafety.IsLauncherOwned(rel)) continue;
                if (exe != null && string.Equals(Path.GetFullPath(full), exe, StringComparison.OrdinalIgnoreCase)) continue;
                // Any file whose name starts with the launcher's executable name is skipped,
                // wherever it sits, as well as the running copy itself.
                if (Path.GetFileName(rel).StartsWith("LanteNoLauncher.exe", StringComparison.OrdinalIgnoreCase)) continue;
                if (PathPattern.Matches(pattern, rel)) extras.Add(rel);
            }
        }
        return extras;
    }

    /// <summary>Carries out a plan: quarantines, deletes and removes what it names,
    /// then downloads each object once and writes it to every file that uses it.</summary>
    public async Task ApplyAsync(SyncPlan plan,
        IProgress<EngineProgress>? progress = null, CancellationToken ct = default)
    {
        // Every path is checked against the install root before any work.
        foreach (var item in plan.ToFetch)
            PathSafety.ResolveInside(_gameRoot, PathSafety.NormalizeWritable(item.Path, true));
        foreach (var path in plan.ToDelete)
            PathSafety.ResolveInside(_gameRoot, PathSafety.NormalizeWritable(path, false));
        foreach (var path in plan.ToQuarantine)
            PathSafety.ResolveInside(_gameRoot, PathSafety.NormalizeWritable(path, false));
        foreach (var omit in plan.ToRemove)
            PathSafety.ResolveInside(_gameRoot, PathSafety.NormalizeWritable(omit.Path, true));

        // The applying phase is reported only when there is removal work to show before downloads.
        if (plan.ToDelete.Count + plan.ToQuarantine.Count + plan.ToRemove.Count > 0)
            progress?.Report(new EngineProgress(Phase.Applying, 0, 0, 0, 0));

        // Every file to remove, quarantine or delete is first opened exclusively. One locked file
        // then stops the run before any file has been moved or deleted.
        foreach (var omit in plan.ToRemove)
            EnsureRemovable(omit);
        foreach (var path in plan.ToQuarantine)
            EnsureRemovable(new OmittedFile(path, 0, "unknown program file"));
        foreach (var path in plan.ToDelete)
            EnsureRemovable(new OmittedFile(path, 0, "incompatible"));
        if (plan.ToQuarantine.Count > 0)
        {
            // Each run gets its own timestamped folder, so earlier quarantined files are never
            // overwritten.
            var box = Path.Combine(Layout.QuarantineDir(_gameRoot), DateTime.UtcNow.ToString("yyyyMMdd-HHmmss"));
            foreach (var path in plan.ToQuarantine) Quarantine(path, box);
        }
        foreach (var path in plan.ToDelete)
            DeleteExtra(path);
        foreach (var omit in plan.ToRemove)
            RemoveOmitted(omit);

        // Parts go under the staging folder only.
        var temp = Layout.TempDir(_gameRoot);
        Directory.CreateDirectory(temp);
        long total = plan.BytesToDownload;
        int filesTotal = plan.ToFetch.Count;
        int filesDone = 0;
        string? current = null;
        var perItem = new ConcurrentDictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        progress?.Report(new EngineProgress(Phase.DownloadingFiles, 0, total, 0, filesTotal));

        // Items sharing an object are grouped, so each object downloads once. The largest objects
        // start first, keeping the long downloads from trailing at the end.
        var groups = plan.ToFetch.GroupBy(f => f.Object).OrderByDescending(g => g.First().Packed).ToList();
        // The total is recounted per object by packed size, so an object shared by several paths
        // counts once. For example, two paths sharing a 10 MB object add 10 MB, not 20.
        total = groups.Sum(g => g.First().Packed);
        await Parallel.ForEachAsync(groups, new ParallelOptions
        {
            MaxDegreeOfParallelism = DownloadParallelism, CancellationToken = ct
        }, async (group, token) =>
        {
            var items = group.ToList();
            current = items[0].Path;
            var relay = progress == null ? null : new Relay(p =>
            {
                // Verification reports are dropped so the byte count reflects transfer only.
                if (p.Verifying) return;
                // The latest total for each object replaces its previous one, so summing the
                // values gives the bytes done across all parallel downloads.
                perItem[group.Key] = p.BytesDone;
                progress.Report(new EngineProgress(Phase.DownloadingFiles,
                    perItem.Values.Sum(), total, Volatile.Read(ref filesDone), filesTotal, current));
            });
            await FetchObjectAsync(items, temp, relay, plan, token);
            var fd = Interlocked.Add(ref filesDone, items.Count);
            progress?.Report(new EngineProgress(Phase.DownloadingFiles, perItem.Values.Sum(), total,
                fd, filesTotal, current));
        });

        progress?.Report(new EngineProgress(Phase.Applying, total, total, filesTotal, filesTotal));
        _log.Info($"Sync applied: {plan.ToFetch.Count} file(s) written, {plan.ToDelete.Count} deleted, {plan.ToQuarantine.Count} quarantined" +
            (plan.ToRemove.Count == 0 ? "." : $", {plan.ToRemove.Count} removed by a setting."));
    }

    private async Task FetchObjectAsync(List<SyncItem> items, string temp,
        IProgress<DownloadProgress>? progress, SyncPlan plan, CancellationToken ct)
    {
        var first = items[0];
        var part = Path.Combine(temp, first.Object + ".part");
        var local = LocalObjectDir != null ? Path.Combine(LocalObjectDir, first.Object) : null;
        if (local != null && File.Exists(local))
        {
            File.Copy(local, part, overwrite: true);
            // A locally supplied object passes the same length and hash check as a download before
            // it is used.
            if (new FileInfo(part).Length != first.Packed
                || await Hashing.Sha256FileAsync(part, null, ct) != first.Object)
            {
                TryDelete(part);
                throw new DownloadException(ErrorKind.DownloadCorrupt, DownloadError.HashMismatch,
                    $"local test object {local} does not match the manifest", null);
            }
            _log.Info($"LOCAL TEST: {first.Path} read from {local} instead of {first.Url}.");
        }
        else
        {
            await _downloader.DownloadAsync(
                new DownloadRequest(first.Url, part, first.Packed, first.Object),
                progress, ct);
        }

        var ready = part;
        if (first.Gzip)
        {
            ready = Path.Combine(temp, first.Object + ".out");
            await DecodeAsync(part, ready, first, WritingFile, ct);
            // The packed part is deleted only after a successful decode. On failure, DecodeAsync
            // decides what to delete.
            File.Delete(part);
        }
        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            // The last item takes the staged file itself; every earlier one
            // gets a copy of it.
            var source = ready;
            // Replace consumes its source, so every item except the last needs its own copy of the
            // staged file.
            if (i < items.Count - 1)
            {
                source = ready + "." + i;
                File.Copy(ready, source, overwrite: true);
            }
            var destination = PathSafety.ResolveInside(_gameRoot, item.Path);
            FileOps.Replace(source, destination, item.Path);
            var after = new FileInfo(destination);
            // Workers run in parallel and share the install state, so cache writes are serialized.
            lock (_state)
            {
                // The cache records the length and mtime after the replace, so the next quick scan
                // accepts the file without hashing.
                _state.HashCache[item.Path] = new CachedHash(after.Length,
                    after.LastWriteTimeUtc.Ticks, item.Sha256, DateTime.UtcNow.Ticks);
            }
            // Only a file that was absent is reported as downloaded; anything else counts as a
            // repair.
            var missing = plan.Reasons.TryGetValue(item.Path, out var reason) && reason == "missing";
            Report(missing ? FileAction.Downloaded : FileAction.Repaired,
                item.Path, item.Size,
                $"File {(missing ? "downloaded" : "repaired")}: {item.Path} ({item.Size} bytes, sha256 {item.Sha256}).");
        }
    }

    /// <summary>Unpacks a gzip object into <paramref name="output"/>, refusing
    /// anything that grows past the declared size or does not hash as promised.</summary>
    private static async Task DecodeAsync(string packed, string output, SyncItem item,
        Func<string, CancellationToken, Task>? writing, CancellationToken ct)
    {
        try
        {
            using (var source = new GZipStream(File.OpenRead(packed), CompressionMode.Decompress))
            using (var target = new FileStream(output, FileMode.Create, FileAccess.Write,
                FileShare.None, 131072, FileOptions.Asynchronous))
            {
                var buffer = new byte[131072];
                long written = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, ct)) > 0)
                {
                    written += read;
                    // Output is checked against the declared size before each write, so an
                    // oversized stream never writes more than one buffer past that limit.
                    if (written > item.Size)
                        throw new InvalidDataException("expands beyond its declared size");
                    await target.WriteAsync(buffer.AsMemory(0, read), ct);
                    // True only on the first chunk read, so the callback runs once per file, after
                    // its first decoded bytes arrive.
                    if (writing != null && written == read)
                        await writing(item.Path, ct);
                }
                if (written != item.Size)
                    throw new InvalidDataException($"expands to {written} bytes, expected {item.Size}");
            }
            var actual = await Hashing.Sha256FileAsync(output, null, ct);
            if (actual != item.Sha256)
                throw new InvalidDataException($"content hash {actual} does not match");
        }
        catch (InvalidDataException ex)
        {
            TryDelete(output);
            // The packed part is deleted too, so a corrupt object is not reused and is downloaded
            // again.
            TryDelete(packed);
            throw new DownloadException(ErrorKind.DownloadCorrupt, DownloadError.HashMismatch,
                $"{item.Path}: {ex.Message}", ex);
        }
        catch (IOException ex) when (ex is not EndOfStreamException)
        {
            TryDelete(output);
            throw Downloader.DiskError(ex, output);
        }
        catch (OperationCanceledException)
        {
            // A partial output is removed on cancellation; the packed part stays where it is.
            TryDelete(output);
            throw;
        }
    }

    private void DeleteExtra(string relative)
    {
        var path = PathSafety.ResolveInside(_gameRoot, relative);
        if (!File.Exists(path)) return;
        string hash;
        try
        {
            // The file is hashed before deleting only so the log records what was removed. An
            // unreadable file does not block the delete.
            hash = Hashing.Sha256FileAsync(path, null, default).GetAwaiter().GetResult();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            hash = "(unreadable)";
        }
        try
        {
            // Read-only files are cleared first, so the delete does not fail on the attribute
            // alone.
            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A delete that fails is reported as the game still running.
            throw new LauncherException(ErrorKind.GameRunning, $"Cannot delete {relative}: {ex.Message}", null, ex);
        }
        Report(FileAction.Removed, relative, 0, $"File removed (incompatible): {relative} (sha256 {hash}).");
    }

    private void Quarantine(string relative, string box)
    {
        var path = PathSafety.ResolveInside(_gameRoot, relative);
        if (!File.Exists(path)) return;
        long size = new FileInfo(path).Length;
        string hash;
        try
        {
            hash = Hashing.Sha256FileAsync(path, null, default).GetAwaiter().GetResult();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            hash = "(unreadable)";
        }
        // The quarantine copy keeps the file's relative path inside the timestamped folder.
        var target = PathSafety.ResolveInside(box, relative);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.SetAttributes(path, FileAttributes.Normal);
            // The move never overwrites an existing file.
            File.Move(path, target, false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new LauncherException(ErrorKind.GameRunning,
                $"Cannot move {relative} to the quarantine folder: {ex.Message}", null, ex);
        }
        Report(FileAction.Quarantined, relative, size,
            $"File moved to quarantine (unknown program file): {relative} ({size} bytes, sha256 {hash}) -> " +
            Path.GetRelativePath(_gameRoot, target).Replace('\\', '/') + ". Move it back by hand to undo.");
    }

    /// <summary>Fails early, before anything is touched, if a file to be removed
    /// is held open by another process.</summary>
    private void EnsureRemovable(OmittedFile file)
    {
        var path = PathSafety.ResolveInside(_gameRoot, file.Path);
        if (!File.Exists(path)) return;
        try
        {
            File.SetAttributes(path, FileAttributes.Normal);
            // Opening with no sharing fails while any other process holds the file, and that
            // failure is all this check needs.
            using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new LauncherException(ErrorKind.GameRunning,
                $"Cannot remove {file.Path} ({file.Because}): {ex.Message}", null, ex);
        }
    }

    private void RemoveOmitted(OmittedFile file)
    {
        var path = PathSafety.ResolveInside(_gameRoot, file.Path);
        if (!File.Exists(path)) return;
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new LauncherException(ErrorKind.GameRunning,
                $"Cannot remove {file.Path} ({file.Because}): {ex.Message}", null, ex);
        }
        lock (_state)
        {
            // Dropping the cache entry means a file that comes back later is hashed afresh.
            _state.HashCache.Remove(file.Path);
        }
        Report(FileAction.RemovedBySetting, file.Path, 0, $"File removed ({file.Because}): {file.Path}");
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Passes each download report straight on to a callback.</summary>
    private sealed class Relay : IProgress<DownloadProgress>
    {
        private readonly Action<DownloadProgress> _report;

        public Relay(Action<DownloadProgress> report)
        {
            _report = report;
        }

        public void Report(DownloadProgress value) => _report(value);
    }
}
