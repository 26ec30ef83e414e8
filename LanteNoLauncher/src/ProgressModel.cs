using LanteNo.Launcher.Core;

namespace LanteNo.Launcher;

/// <summary>
/// What the window shows of a running check or sync, worked out from the engine's reports:
/// the bar's fraction, the player's one line, the support view's phase and totals lines, and
/// the details list of the latest files touched (at most detailsCapacity of them).
/// </summary>
internal sealed class ProgressModel(int detailsCapacity)
{
    private readonly Queue<string> _details = new();
    private readonly SpeedMeter _speed = new();
    private Phase? _phase;

    public IEnumerable<string> Details => _details;

    /// <summary>Changes whenever <see cref="Details"/> does, so the list is only refilled then.</summary>
    public int DetailsVersion { get; private set; }

    /// <summary>0 to 1: bytes done of the phase's total; 0 while a phase has no byte total.</summary>
    public double Fraction { get; private set; }

    public string SimpleLine { get; private set; } = "";
    public string PhaseLine { get; private set; } = "";
    public string TotalsLine { get; private set; } = "";

    public void Add(FileActivity activity, DateTime at)
    {
        if (_details.Count >= detailsCapacity)
            _details.Dequeue();
        _details.Enqueue($"{at:HH:mm:ss}  {activity.Action,-16} {activity.Path}" +
            (activity.Size > 0 ? "  (" + SpeedMeter.FormatSize(activity.Size) + ")" : ""));
        DetailsVersion++;
    }

    public void Update(EngineProgress progress, TimeSpan elapsed)
    {
        // Each phase measures its own speed: hashing is not downloading.
        if (_phase != progress.Phase)
            _speed.Reset();
        _phase = progress.Phase;
        _speed.Add(elapsed, progress.Done);
        Fraction = progress.Total > 0 ? Math.Min(1, Math.Max(0, (double)progress.Done / progress.Total)) : 0;
        var percent = progress.Total > 0 ? " " + (int)(Fraction * 100) + "%" : "";
        SimpleLine = progress.Phase switch
        {
            Phase.CheckingFiles => L10n.T("Checking the game files...", "Έλεγχος των αρχείων του παιχνιδιού..."),
            Phase.DownloadingFiles => L10n.T("Downloading...", "Λήψη..."),
            Phase.Applying => L10n.T("Putting the files in place...", "Τοποθέτηση των αρχείων..."),
            _ => L10n.T("Updating the launcher...", "Ενημέρωση του launcher..."),
        } + percent;
        PhaseLine = progress.Phase + ": " + progress.FilesDone + " of " + progress.FilesTotal + " files" + percent +
            (progress.CurrentFile is { } file ? "  " + ShortenMiddle(file, 48) : "");
        TotalsLine = progress.Total > 0 ? Totals(progress) : "";
    }

    private string Totals(EngineProgress progress)
    {
        var line = SpeedMeter.FormatSize(progress.Done) + " of " + SpeedMeter.FormatSize(progress.Total);
        var speed = _speed.BytesPerSecond;
        if (speed <= 0)
            return line;
        var left = TimeSpan.FromSeconds((progress.Total - progress.Done) / speed);
        return line + "  ·  " + SpeedMeter.FormatSize((long)speed) + "/s  ·  " +
            (left.TotalMinutes < 1 ? "less than a minute left" : "about " + Math.Ceiling(left.TotalMinutes) + " min left");
    }

    /// <summary>A new operation: no numbers until its first report.</summary>
    public void Reset() => Show(0);

    /// <summary>Everything is done: a full bar.</summary>
    public void SetReady() => Show(1);

    private void Show(double fraction)
    {
        _phase = null;
        _speed.Reset();
        Fraction = fraction;
        SimpleLine = PhaseLine = TotalsLine = "";
    }

    /// <summary>Cuts the middle out of a long path, keeping both ends: at most max characters.</summary>
    public static string ShortenMiddle(string text, int max)
    {
        if (text.Length <= max)
            return text;
        var head = (max - 1) / 2;
        return text.Substring(0, head) + "…" + text.Substring(text.Length - (max - 1 - head));
    }
}
