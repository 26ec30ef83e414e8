using System.Runtime.CompilerServices;

namespace LanteNo.Launcher.Core;

/// <summary>
/// A file the engine touched, safe to show on the Details surface.
///
/// Deliberately a different type from the internal <c>Action</c> it is drawn
/// from: that one names <c>ObjectRef</c>, a URL and the state-file location,
/// none of which belong anywhere a server can reach. Only the relative path,
/// the verb and the size survive the crossing.
/// </summary>
public readonly record struct FileActivity(FileAction Action, string Path, long Size = 0);
