namespace LanteNo.Launcher.Core;

/// <summary>
/// The plain-language status line shown under the big button, and the
/// button state to use with it.
///
/// <see cref="Notice"/> only ever carries the last line of a failure
/// (<see cref="UserMessages"/>) — never an exception type, a stack trace, or a path.
/// </summary>
public sealed record EngineStatus(NextStep Step, string? Notice = null);
