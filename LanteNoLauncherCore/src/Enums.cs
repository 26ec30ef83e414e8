/*
 * Plain enumerations shared across the launcher core, covering client kinds, download and manifest
 * failure reasons, user-facing error kinds, per-file outcomes, folder answers and sources, install
 * stages, next steps and progress phases.
 */
namespace LanteNo.Launcher.Core;

public enum ClientKind
{
    None = 0,
    Ours = 1,
    HighFive = 2,
    OtherVersion = 3,
}

public enum DownloadError
{
    Network = 0,
    Server = 1,
    NotFound = 2,
    Redirect = 3,
    SizeMismatch = 4,
    HashMismatch = 5,
}

public enum ErrorKind
{
    Offline = 0,
    ServerDown = 1,
    DiskFull = 2,
    AntivirusRemovedGame = 3,
    FolderNotWritable = 4,
    FolderNotAllowed = 5,
    /// <summary>
    /// FileOps.Replace raises this when another process holds the target file open, so a locked
    /// target is reported as the game running and not as a disk error.
    /// </summary>
    GameRunning = 6,
    DownloadInterrupted = 7,
    DownloadCorrupt = 8,
    ManifestInvalid = 9,
    /// <summary>
    /// UrlPolicy.Production raises this when the download host is empty or fails its hostname
    /// pattern.
    /// </summary>
    NotConfigured = 10,
    GameNeedsElevation = 11,
    ElevationCancelled = 12,
    Unexpected = 13,
}

public enum FileAction
{
    CheckedOk = 0,
    Downloaded = 1,
    Repaired = 2,
    Removed = 3,
    Kept = 4,
    RemovedBySetting = 5,
    Quarantined = 6,
}

public enum FolderAnswer
{
    UseSaved = 0,
    InstallHere = 1,
    ChooseAnother = 2,
}

public enum FolderSource
{
    Saved = 0,
    OwnFolderKnown = 1,
    OwnFolderNew = 2,
    FirstRun = 3,
    NeedsAnswer = 4,
}

public enum InstallStage
{
    None = 0,
    Downloading = 1,
    Extracting = 2,
    Patching = 3,
    Ready = 4,
    Syncing = 5,
}

public enum ManifestError
{
    Malformed = 0,
    BadSignature = 1,
    Rollback = 2,
    Invalid = 3,
}

public enum NextStep
{
    SelfUpdate = 0,
    ChooseFolder = 1,
    DriveMissing = 2,
    Install = 3,
    Update = 4,
    Play = 5,
}

public enum Phase
{
    CheckingFiles = 0,
    DownloadingFiles = 1,
    Applying = 2,
    UpdatingLauncher = 3,
}
