namespace LanteNo.Launcher.Core;

/// <summary>What the launcher remembers between starts (config.json in the config folder).</summary>
public sealed class LauncherConfig
{
    /// <summary>The game folder; null until one is chosen.</summary>
    public string? InstallPath { get; set; }

    /// <summary>The folder the launcher ran from when the game folder was last confirmed.</summary>
    public string? LastExeDir { get; set; }

    /// <summary>The highest manifest version ever verified (rollback protection).</summary>
    public long HighestManifestVersion { get; set; }

    /// <summary>The SHA-256 of the launcher last swapped in, until it reports itself.</summary>
    public string? SelfUpdateAttempt { get; set; }

    /// <summary>The player's settings: variant group id → option id.</summary>
    public Dictionary<string, string> Variants { get; set; } = [];
}
