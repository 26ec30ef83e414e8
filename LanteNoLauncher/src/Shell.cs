using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using LanteNo.Launcher.Core;

namespace LanteNo.Launcher;

/// <summary>
/// What the launcher asks of the Windows shell: the folders Windows treats as throwaway, a
/// desktop shortcut, a copy of the launcher in the game folder, an Explorer window and a dark
/// title bar. All best effort: a failure is never thrown, and the shortcut and the copy log
/// theirs. Off Windows only opening a folder does anything.
/// </summary>
internal static class Shell
{
    private static readonly Guid DownloadsFolder = new("374DE290-123F-4565-9164-39C4925E467B");

    /// <summary>Per-user temp, Windows' own temp and the Downloads folder: never an install target.</summary>
    public static IReadOnlyList<string> ThrowawayFolders()
    {
        var folders = new List<string> { Path.GetTempPath() };
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (windows.Length > 0)
            folders.Add(Path.Combine(windows, "Temp"));
        string? downloads = null;
        if (OperatingSystem.IsWindows() && SHGetKnownFolderPath(DownloadsFolder, 0, 0, out var known) == 0)
            downloads = known;
        folders.Add(downloads ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"));
        return folders;
    }

    /// <summary>"LanteNo" on the desktop, pointing at the launcher.</summary>
    public static void CreateDesktopShortcut(string exe, ILog log)
    {
        if (!OperatingSystem.IsWindows())
            return;
        var link = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "LanteNo.lnk");
        try
        {
            var type = Type.GetTypeFromProgID("WScript.Shell") ?? throw new COMException("WScript.Shell is not registered.");
            var shortcut = type.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, Activator.CreateInstance(type), [link])!;
            void Set(string name, string value) =>
                shortcut.GetType().InvokeMember(name, BindingFlags.SetProperty, null, shortcut, [value]);
            Set("TargetPath", exe);
            Set("WorkingDirectory", Path.GetDirectoryName(exe)!);
            Set("IconLocation", exe + ",0");
            shortcut.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
            log.Info("Desktop shortcut " + link + " points at " + exe + ".");
        }
        catch (Exception ex) when (ex is COMException or TargetInvocationException or IOException or UnauthorizedAccessException)
        {
            log.Warn("Could not create the desktop shortcut: " + ex.Message);
        }
    }

    /// <summary>Copies the launcher into the game folder, so the game and its launcher move
    /// together; returns the copy the shortcut should point at (the running exe when it is
    /// already there or the copy fails).</summary>
    public static string InstallSelf(string exe, string installPath, ILog log)
    {
        if (!OperatingSystem.IsWindows() || InstallFolderPolicy.IsSameOrInside(exe, installPath))
            return exe;
        var copy = Path.Combine(installPath, Path.GetFileName(exe));
        try
        {
            File.Copy(exe, copy, overwrite: true);
            log.Info("Launcher copied to the game folder: " + copy + ".");
            return copy;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log.Warn("Could not copy the launcher to " + copy + ": " + ex.Message);
            return exe;
        }
    }

    /// <summary>Shows a folder in Explorer (or the desktop's file manager).</summary>
    public static void OpenFolder(string path)
    {
        try
        {
            Directory.CreateDirectory(path);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException
            or InvalidOperationException or UnauthorizedAccessException)
        {
            // Nothing to open it with: the folder is simply not shown.
        }
    }

    /// <summary>Windows 10 20H1 and later draw the title bar dark to match the window.</summary>
    public static void UseDarkTitleBar(nint handle)
    {
        if (!OperatingSystem.IsWindows())
            return;
        int on = 1;
        try
        {
            DwmSetWindowAttribute(handle, 20 /* DWMWA_USE_IMMERSIVE_DARK_MODE */, ref on, sizeof(int));
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // An older Windows keeps its own title bar.
        }
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, nint token, out string path);

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);
}
