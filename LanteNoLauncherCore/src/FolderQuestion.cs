namespace LanteNo.Launcher.Core;

/// <summary>
/// Asked before an install when the folder it would land in is one Windows
/// keeps going missing. Normal folders never reach this.
/// </summary>
public sealed record FolderQuestion(string SavedFolder, string NewFolderHere);
