namespace LanteNo.Launcher.Core;

/// <summary>
/// One progress report, shaped for the UI. The UI only reads this —
/// it never sees a file name from the server it cannot use.
///
/// <see cref="Done"/>/<see cref="Total"/> are bytes, and <see cref="Phase.CheckingFiles"/>
/// has no total: the percentage means "this much of how big this update is",
/// never "how far through this folder we are".
/// </summary>
public readonly record struct EngineProgress(
    Phase Phase,
    long Done,
    long Total,
    int  FilesDone  = 0,
    int  FilesTotal = 0,
    string? CurrentFile = null);
