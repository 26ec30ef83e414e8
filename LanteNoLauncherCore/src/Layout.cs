namespace LanteNo.Launcher.Core;

/// <summary>Where things sit inside an install folder.</summary>
public static class Layout
{
    public static string GameDir(string root) => Path.Combine(root, "system");

    public static string GameExe(string root) => Path.Combine(GameDir(root), "L2.exe");

    /// <summary>The launcher's own folder inside the install; never synced (PathSafety.IsLauncherOwned).</summary>
    public static string StateDir(string root) => Path.Combine(root, ".launcher");

    public static string StateFile(string root) => Path.Combine(StateDir(root), "state.json");

    public static string QuarantineDir(string root) => Path.Combine(StateDir(root), "quarantine");

    /// <summary>Downloads in progress (part files) until they are put in place.</summary>
    public static string TempDir(string root) => Path.Combine(StateDir(root), "temp");
}
