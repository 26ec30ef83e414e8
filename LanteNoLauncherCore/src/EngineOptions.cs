using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace LanteNo.Launcher.Core;

/// <summary>Everything <see cref="Engine"/> depends on, passed in so the
/// engine itself holds no disk paths, no URLs and no statics.</summary>
public sealed class EngineOptions
{
    /// <summary>
    /// Required, so an options object cannot be built without the trust settings.
    /// </summary>
    public required TrustConfig Trust      { get; init; }
    /// <summary>
    /// Also required; no default is taken from the running assembly, so tests can state any
    /// version.
    /// </summary>
    public required Version     LauncherVersion { get; init; }

    /// <summary>Where the whitelist and state file live. The engine neither
    /// creates nor resolves this — the shell owns the folder.</summary>
    public required string ConfigDir { get; init; }

    /// <summary>
    /// The engine uses this client as given and does not dispose it; whoever builds the options
    /// keeps ownership of its lifetime and settings.
    /// </summary>
    public required HttpClient Http { get; init; }
    /// <summary>
    /// Defaults to a do-nothing log so an engine built without one still runs instead of needing a
    /// null check at every log call.
    /// </summary>
    public ILog Log { get; init; } = NullLog.Instance;

    /// <summary>Attempt number (zero-based) → how long to wait before trying
    /// again. <c>null</c> in tests for a zero wait.</summary>
    public Func<int, TimeSpan>? Backoff { get; init; }

    /// <summary>
    /// Where the downloaded manifest bytes come from. <c>null</c> in
    /// production; a test can supply one without starting a server.
    /// </summary>
    public Func<CancellationToken, Task<byte[]>>? ManifestSource { get; init; }

    /// <summary>
    /// Where the running launcher executable lives. Defaults to
    /// <c>Environment.ProcessPath</c>; a test can point it at a nonexistent
    /// path so the self-check passes without renaming the running test host.
    /// </summary>
    public string RunningExe { get; init; } = Environment.ProcessPath!;

    /// <summary>A directory of objects already on this machine (e.g. a previous
    /// install). Optional — a raw fileserver download never sends hash-named
    /// files, so a miss here just means a download. Tests set it.</summary>
    public string? LocalObjectDir { get; init; }

    /// <summary>
    /// Test seam fired right before a file is staged or moved into its folder —
    /// a fragment is there if a download died partway. Production leaves it
    /// <c>null</c>.
    /// </summary>
    public Func<string, CancellationToken, Task>? WritingFile { get; init; }

    /// <summary>Free bytes on the drive holding a folder. Replaceable so the
    /// disk-space path is testable without filling a real drive.</summary>
    public Func<string, long> FreeSpace { get; init; } = DefaultFreeSpace;

    /// <summary>
    /// Resolves the path to a full path first so a relative folder is measured on the drive it
    /// actually sits on, not the current directory's. GetPathRoot returns null for a path with no
    /// root, which the null-forgiving operator lets through to DriveInfo, so callers should pass a
    /// real folder. AvailableFreeSpace is the figure for the current user, which can be below the
    /// drive's total free space when quotas apply.
    /// </summary>
    private static long DefaultFreeSpace(string path) =>
        new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace;

    /// <summary>
    /// Folders that are never a real install target: per-user temp space, the
    /// other one Windows wipes first, and the known download folder. Everything
    /// else is treated as a normal folder.
    /// </summary>
    public Func<IReadOnlyList<string>> ThrowawayFolders { get; init; } = () => Array.Empty<string>();

    /// <summary>
    /// Folders that are actually worth installing into, Documents first. Never
    /// hardcoded — the shell learns the real ones from Windows at runtime.
    /// </summary>
    public Func<IReadOnlyList<string>> PersonalFolders { get; init; } = InstallFolderPolicy.PersonalFolders;

    /// <summary>Where a fresh install goes, when ours would be unusual. Takes
    /// the space one install needs, so the pick is always a drive that fits.
    /// Only used when asking does not apply.</summary>
    public Func<long, string> SuggestFolder { get; init; } = InstallFolderPolicy.SuggestFolder;

    /// <summary>Whether a drive is present at all. An unplugged external drive
    /// still has a free-space figure, so this is what stops a prompt offering
    /// a folder that cannot be written to.</summary>
    public Func<string, bool> DriveReady { get; init; } = static path => Directory.Exists(Path.GetPathRoot(Path.GetFullPath(path)));

    /// <summary>
    /// How many manifest entries download at once.
    /// </summary>
    public int DownloadParallelism { get; init; } = 4;

    /// <summary>
    /// How many <see cref="Hashing.Sha256FileAsync"/> passes run at once. Two, not
    /// the download figure: a hash takes its bytes off a disk the game may
    /// itself be reading from.
    /// </summary>
    public int HashParallelism { get; init; } = 2;

    /// <summary>How the game is started. Replaceable so a scenario can prove the
    /// launch path — including the stop points — without a 2 GiB first run and
    /// a real client. Production is <c>Process.Start</c>, never a cmd or shell
    /// string: the .exe, its working folder and its arguments travel as three
    /// separate values and nothing parses a command line.</summary>
    public Func<ProcessStartInfo, Process?> StartProcess { get; init; } = Process.Start;

    /// <summary>Whether the game is already running from a given folder.
    /// Replaceable for the same reason as <see cref="StartProcess"/>.</summary>
    public Func<string, bool> IsGameRunning { get; init; } = GameProcess.IsRunningFrom;
}
