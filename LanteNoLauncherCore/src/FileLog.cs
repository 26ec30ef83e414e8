namespace LanteNo.Launcher.Core;

/// <summary>
/// The launcher's log: one timestamped line per entry, appended to launcher.log in
/// <see cref="Directory"/> (the file players are asked to send). The engine logs from worker
/// threads, so every write takes the same lock. A log that cannot be written never stops the
/// launcher.
/// </summary>
public sealed class FileLog : ILog
{
    private readonly object _gate = new();
    private readonly string _file;

    public FileLog(string directory)
    {
        Directory = directory;
        _file = Path.Combine(directory, "launcher.log");
    }

    public string Directory { get; }

    public void Info(string message) => Write("INFO ", message);

    public void Warn(string message) => Write("WARN ", message);

    public void Error(string message, Exception? ex = null) =>
        Write("ERROR", ex == null ? message : message + Environment.NewLine + ex);

    private void Write(string level, string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}";
        lock (_gate)
        {
            try
            {
                System.IO.Directory.CreateDirectory(Directory);
                File.AppendAllText(_file, line);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Nowhere left to report it; the launcher carries on without this line.
            }
        }
    }
}

/// <summary>A log that drops everything: the default when none is given.</summary>
public sealed class NullLog : ILog
{
    public static NullLog Instance { get; } = new();

    private NullLog() { }

    public void Info(string message) { }

    public void Warn(string message) { }

    public void Error(string message, Exception? ex = null) { }
}
