using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace LanteNo.Launcher.Core;

/// <summary>
/// "Is the game client running?" -- the safety rule behind every write target.
/// Looks at live processes; the image path can only be read on Windows.
/// </summary>
public static class GameProcess
{
    private const uint ProcessQueryLimitedInformation = 0x1000;

    public static bool IsRunningFrom(string root) => IsRunningFrom(Layout.GameDir(root), ImageNames);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(nint process, uint flags,
        StringBuilder name, ref int size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    private static readonly string[] ImageNames = ["L2.exe", "L2.bin"];

    /// <summary>Testable form: the client counts only with an image inside this directory.</summary>
    internal static bool IsRunningFrom(string directory, IReadOnlyList<string> imageNames)
    {
        // Trimming the trailing separator lets the comparison match GetDirectoryName, which
        // returns no trailing separator.
        string dir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                string name;
                try { name = process.ProcessName; }
                catch (InvalidOperationException) { continue; } // process exited meanwhile
                // ProcessName normally lacks the extension, so both "L2.exe" and "L2" are accepted
                // as a match.
                if (!imageNames.Any(i => name.Equals(i, StringComparison.OrdinalIgnoreCase)
                    || name.Equals(Path.GetFileNameWithoutExtension(i), StringComparison.OrdinalIgnoreCase))) continue;
                string? image = ImagePath(process.Id, out bool gone);
                if (gone) continue; // exited between enumeration and query
                // A matching name whose image cannot be read, including every such process off
                // Windows, counts as running, so writes are refused rather than risked.
                if (image == null) return true; // a client image we cannot inspect
                // A client of the same name started from another folder does not block writes to
                // this install.
                if (string.Equals(Path.GetDirectoryName(image), dir, StringComparison.OrdinalIgnoreCase)
                    && imageNames.Contains(Path.GetFileName(image), StringComparer.OrdinalIgnoreCase))
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The running process's image path; null when it cannot be read. A pid
    /// that no longer exists is not "the game is running", so it is reported
    /// through gone = true.
    /// </summary>
    private static string? ImagePath(int pid, out bool gone)
    {
        gone = false;
        if (!OperatingSystem.IsWindows()) return null;
        var handle = OpenProcess(ProcessQueryLimitedInformation, false, pid);
        if (handle == 0)
        {
            // Error 87 is read as a pid that has already exited; any other failure, such as access
            // denied, leaves gone false.
            gone = Marshal.GetLastWin32Error() == 87; // ERROR_INVALID_PARAMETER = no such pid
            return null;
        }
        try
        {
            // Size goes in as the buffer capacity in characters and comes back as the path length,
            // which bounds ToString.
            var name = new StringBuilder(1024);
            var size = name.Capacity;
            // The handle is closed in finally whether or not the query succeeds.
            return QueryFullProcessImageName(handle, 0, name, ref size) ? name.ToString(0, size) : null;
        }
        finally
        {
            CloseHandle(handle);
        }
    }
}
