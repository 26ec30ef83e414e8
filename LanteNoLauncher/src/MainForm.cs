using System.Collections.Concurrent;
using System.Diagnostics;
using LanteNo.Launcher.Core;

namespace LanteNo.Launcher;

/// <summary>
/// The whole player experience in one window: status, overall progress, an expandable detail
/// list showing what every file is doing, the game's settings, and Play / Continue. The
/// download runs on a worker thread, so the window never freezes.
/// </summary>
internal sealed class MainForm : Form
{
    // See-through look: every plain control is transparent, so the form's dark backdrop shows
    // through behind a dark-gold skin.
    private static readonly Color Background = Color.FromArgb(18, 19, 24);
    private static readonly Color Surface = Color.FromArgb(30, 32, 40);
    private static readonly Color Gold = Color.FromArgb(201, 162, 39);
    private static readonly Color GoldHover = Color.FromArgb(224, 186, 66);
    private static readonly Color TextMain = Color.FromArgb(236, 232, 220);
    private static readonly Color TextDim = Color.FromArgb(150, 150, 158);
    private static readonly Color TextError = Color.FromArgb(255, 150, 130);
    private static readonly Font SmallFont = new("Segoe UI", 9f);

    private readonly Engine _engine;
    private readonly FileLog _log;
    private readonly string _exePath;
    private readonly bool _shellIntegration;
    private readonly bool _supportView;
    // Once the check has decided which install folder to use, a second check (after a manifest
    // update, say) must not start asking again.
    private bool _folderDecided;
    private FolderSource _source;
    // Why the launcher's own folder could not be used, as reported when the folder was decided.
    private string? _ownFolderProblem;
    private readonly Label _status = new();
    private readonly Label _detail = new();
    private readonly Label _folderHint = new();
    private readonly Panel _folderPanel = new();
    private readonly Label _folderLabel = new();
    private readonly Panel _variantPanel = new();
    private readonly List<VariantRow> _variantRows = [];
    private readonly Label _gameFolder = new();
    private readonly Button _changeFolder = new();
    // The folder in use before "Change folder…" was pressed; "Back" returns to it.
    private string? _previousFolder;
    private readonly ListBox _detailsList = new();
    private readonly Button _openLog = new();
    private readonly LinkLabel _openLogFolder = new();
    private readonly Button _primary = new();
    private readonly Button _secondary = new();
    private readonly Button _detailsToggle = new();
    private readonly GoldProgressBar _bar = new();
    private readonly System.Windows.Forms.Timer _ticker = new() { Interval = 250 };
    private readonly object _progressGate = new();
    private readonly ConcurrentQueue<FileActivity> _activities = new();
    private readonly ProgressModel _model = new(500);
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private EngineProgress? _latest;
    private bool _progressActive;
    // The folder step shows two big buttons instead of the small in-panel buttons.
    private readonly Button _downloadChoice = new();
    private readonly Button _haveClientChoice = new();
    private Func<Task>? _primaryAction;
    private Func<Task>? _secondaryAction;
    private readonly ToolTip _tips = new();
    // Cancelled when the window closes, so a download that is still running stops.
    private readonly CancellationTokenSource _closing = new();
    private bool _busy;
    // Lets the player's own "Cancel" button stop a download or verify WITHOUT cancelling the
    // whole app. Null between operations; only ever set and read on the UI thread, apart from
    // the Cancel() call itself, which is what makes the worker stop.
    private CancellationTokenSource? _syncStop;
    private bool _stopping;
    // The window's X was pressed while a sync was running: the sync is stopped the same safe way
    // the Cancel button stops it, and only then does the window actually close.
    private bool _closeAfterStop;
    // The window switches between two shapes: collapsed, and expanded to show the details list.
    private const int CollapsedHeight = 440;
    private const int ExpandedHeight = 636;

    // Ticks since the last check whether the game is running.
    private int _ticksSinceGameCheck;
    // Unit tests subscribe here instead of picking folders in real dialogs.
    internal Func<string, bool, bool> ConfirmFolder { get; set; }
    internal Func<FolderQuestion, FolderAnswer> AskFolder { get; set; }

    public MainForm(Engine engine, FileLog log, string exePath, bool shellIntegration = true,
        bool supportView = false)
    {
        _engine = engine;
        _log = log;
        _exePath = exePath;
        _shellIntegration = shellIntegration;
        _supportView = supportView;
        Ask = AskDialog;
        PickExistingFolder = BrowseExistingFolder;
        PickNewFolder = BrowseNewFolder;
        AskFolder = AskFolderDialog;
        ConfirmFolder = ConfirmFolderDialog;
        RefreshShortcut = exe =>
        {
            if (_shellIntegration) Shell.CreateDesktopShortcut(exe, _log);
        };
        BuildUi();
        // Activity is raised on the worker thread, so it only enqueues here. The queue is drained
        // on the UI thread in OnTick.
        _engine.Activity += activity => _activities.Enqueue(activity);
        _ticker.Tick += (_, _) => OnTick();
        _ticker.Start();
        FormClosed += (_, _) =>
        {
            _ticker.Stop();
        };
        Shown += async (_, _) => await RunAsync(CheckAndContinueAsync);
        FormClosing += OnFormClosing;
    }

    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        // CloseReason.None covers Close() called from code, and UserClosing covers the window's X.
        // Any other reason, such as Windows shutting down, skips the deferred stop and cancels
        // everything at once.
        bool closingIt = e.CloseReason is CloseReason.None or CloseReason.UserClosing;
        // When the player closes the window in the middle of a sync, the sync is stopped in a
        // safe way (the file being written is either finished or left untouched) and only THEN
        // does the window close - exactly as if the player had pressed Cancel. A second close
        // request while that stop is being worked through is allowed through.
        if (_syncStop != null && !_closeAfterStop && closingIt)
        {
            e.Cancel = true;
            _closeAfterStop = true;
            _log.Info("Window closed during a sync: stopping it safely first.");
            StopSync();
            return;
        }

        // Every per-operation token is linked to _closing, so this also cancels a running sync,
        // preview or plan.
        _closing.Cancel();
    }

    // --- Test-visible state ---
    internal string StatusText => _status.Text;
    internal string DetailText => _detail.Text;
    internal string PrimaryText => _primary.Text;
    internal bool PrimaryEnabled => _primary.Enabled;
    /// <summary>True while the first-run client choice is on screen (fresh folder, no client).</summary>
    internal bool FolderChoiceVisible => _folderPanel.Visible;
    /// <summary>The hint under the buttons when the suggested folder is unusable.</summary>
    internal string FolderHint => _folderHint.Text;
    internal string DownloadIntoText => _folderLabel.Text;
    internal string DownloadChoiceText => _downloadChoice.Text;
    internal string HaveClientChoiceText => _haveClientChoice.Text;
    internal void ClickDownloadChoice() => _downloadChoice.PerformClick();
    internal void ClickHaveClientChoice() => _haveClientChoice.PerformClick();
    internal bool PrimaryVisible => _primary.Visible;
    internal void ClickPrimary() => _primary.PerformClick();
    internal string SecondaryText => _secondary.Visible ? _secondary.Text : "";
    internal void ClickSecondary() => _secondary.PerformClick();
    internal string GameFolderText => _gameFolder.Text;
    internal string ChangeFolderText => _changeFolder.Visible ? _changeFolder.Text : "";
    internal bool ChangeFolderEnabled => _changeFolder.Visible && _changeFolder.Enabled;
    internal void ClickChangeFolder() => _changeFolder.PerformClick();
    internal Button[] FirstRunButtons => [_downloadChoice, _haveClientChoice];
    internal void ShowFirstRunScreen() => ShowFolderChoice();
    /// <summary>True while Cancel is shown - a download or a verification is running.</summary>
    internal bool SyncRunning => _syncStop != null;
    internal void ToggleDetails() => _detailsToggle.PerformClick();
    internal bool DetailsButtonVisible => _detailsToggle.Visible;
    /// <summary>The "Open log" button - visible in support mode only.</summary>
    internal bool OpenLogButtonVisible => _openLog.Visible;
    /// <summary>The small labelled control that opens the log folder.</summary>
    internal bool OpenLogFolderVisible => _openLogFolder.Visible;
    internal string OpenLogFolderText => _openLogFolder.Text;
    internal void ClickOpenLogFolder()
    {
        if (_openLogFolder.Visible) OpenLogFolder();
    }
    internal bool DetailsVisible => _detailsList.Visible;
    internal IReadOnlyList<string> DetailsLines =>
        [.. _detailsList.Items.Cast<string>()];
    internal bool HasDefaultButton => AcceptButton != null;
    internal bool SettingsVisible => _variantPanel.Visible;
    internal string SettingTitle(string group) => Row(group).Title.Text;
    internal string SettingDescription(string group) => Row(group).Description.Text;
    internal string SettingHint(string group) => Row(group).Hint.Text;
    internal IReadOnlyList<string> SettingOptions(string group) =>
        [.. Row(group).Options.Select(o => o.Text)];
    internal string SelectedSetting(string group) =>
        Row(group).Options.First(o => o.Checked).Text;
    internal bool SettingEnabled(string group) => Row(group).Options.All(o => o.AutoCheck);
    internal void ClickSetting(string group, string option) =>
        Row(group).Options.First(o => (string)o.Tag! == option).PerformClick();
    private VariantRow Row(string group) => _variantRows.First(r => r.GroupId == group);
    internal Func<string, string, string[], int> Ask { get; set; }
    internal Func<string?> PickExistingFolder { get; set; }
    internal Func<string?> PickNewFolder { get; set; }
    internal Action<string> RefreshShortcut { get; set; }
    // Settable like every other pluggable point, so a test can stand in for the folder icon.
    internal Action<string> OpenFolder { get; set; } = Shell.OpenFolder;

    /// <summary>Shows a progress state directly, as a sync would, for the layout tests.</summary>
    internal void ShowProgressForTest(string message, EngineProgress progress, IEnumerable<FileActivity> activities)
    {
        SetBusy(message);
        StartProgress();
        foreach (var activity in activities) _activities.Enqueue(activity);
        lock (_progressGate) _latest = progress;
        OnTick();
    }

    // --- Window construction ---
    private void BuildUi()
    {
        // Lineage 2 "High Five" era: dark gold on near-black.
        Text = "LanteNo";
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(760, CollapsedHeight);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Background;
        ForeColor = TextMain;
        Font = new Font("Segoe UI", 10f);
        Icon = Icon.ExtractAssociatedIcon(_exePath)!;

        // The emblem where the window header used to be.
        var mark = new PictureBox
        {
            Location = new Point(24, 22),
            Size = new Size(96, 96),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Background
        };
        // The image reads from its stream for as long as it lives, so the stream stays open.
        var emblem = typeof(MainForm).Assembly.GetManifestResourceStream("logo.png");
        if (emblem != null) mark.Image = Image.FromStream(emblem);
        var title = new Label
        {
            Text = "LanteNo", Location = new Point(134, 26), AutoSize = true,
            ForeColor = Gold, Font = new Font("Segoe UI Semibold", 26f)
        };
        var subtitle = new Label
        {
            Text = "Lineage II  -  High Five", Location = new Point(139, 80), AutoSize = true,
            ForeColor = TextDim
        };

        // The folder the game actually lives in, and a way to change it or go back.
        _gameFolder.SetBounds(24, 126, 556, 20);
        _gameFolder.ForeColor = TextDim;
        _gameFolder.Font = SmallFont;
        _gameFolder.AutoEllipsis = true;
        StyleButton(_changeFolder, false);
        _changeFolder.Font = SmallFont;
        _changeFolder.Text = L10n.T("Change folder…", "Αλλαγή φακέλου…");
        _changeFolder.SetBounds(590, 121, 146, 28);
        _changeFolder.Click += async (_, _) => await RunAsync(ChangeFolderClickedAsync);

        _folderLabel.SetBounds(0, 0, 712, 22);
        _folderLabel.ForeColor = TextDim;
        _folderLabel.AutoEllipsis = true;
        _folderHint.SetBounds(0, 86, 712, 62);
        _folderHint.ForeColor = TextDim;

        _status.SetBounds(24, 150, 712, 54);
        _status.Font = new Font("Segoe UI", 12.5f);
        _status.ForeColor = TextMain;
        _detail.SetBounds(24, 206, 712, 22);
        _detail.ForeColor = TextDim;

        _bar.SetBounds(24, 234, 712, 14);
        _bar.TrackColor = Surface;
        _bar.FillColor = Gold;

        // A fresh folder has nothing in it yet: both ways forward get a real button instead of a
        // thin link, and the primary button stays hidden while they are shown.
        _folderPanel.SetBounds(24, 258, 712, 148);
        _folderPanel.Visible = false;
        // The folder panel and Play share the same area, so Play is hidden whenever the panel is
        // shown.
        _folderPanel.VisibleChanged += (_, _) => _primary.Visible = !_folderPanel.Visible;
        StyleButton(_downloadChoice, primary: true);
        _downloadChoice.Font = new Font("Segoe UI Semibold", 13f);
        _downloadChoice.SetBounds(0, 26, 470, 56);
        _downloadChoice.Click += async (_, _) => await RunAsync(DownloadTheGameAsync);
        StyleButton(_haveClientChoice, false);
        _haveClientChoice.Font = new Font("Segoe UI", 10f);
        _haveClientChoice.SetBounds(482, 26, 230, 56);
        _haveClientChoice.Click += async (_, _) => await RunAsync(HaveClientAsync);
        _folderPanel.Controls.AddRange([_downloadChoice, _haveClientChoice, _folderLabel, _folderHint]);

        // One row per settings group the engine reports.
        _variantPanel.SetBounds(24, 258, 712, 100);
        _variantPanel.Visible = false;

        StyleButton(_primary, primary: true);
        _primary.SetBounds(536, 366, 200, 52);
        _primary.Font = new Font("Segoe UI Semibold", 13f);
        _primary.Click += async (_, _) =>
        {
            if (_primaryAction != null) await RunAsync(_primaryAction);
        };

        StyleButton(_secondary, primary: false);
        _secondary.SetBounds(330, 374, 190, 40);
        _secondary.Visible = false;
        _secondary.Click += async (_, _) =>
        {
            if (_secondaryAction != null) await RunAsync(_secondaryAction);
        };

        _openLog.Text = "Open log";
        _openLog.TabStop = false;
        StyleButton(_openLog, primary: false);
        _openLog.FlatAppearance.BorderColor = Color.FromArgb(70, 72, 82);
        _openLog.SetBounds(24, 372, 110, 30);
        _openLog.Click += (_, _) => OpenLogFolder();
        _openLog.Visible = _supportView;

        StyleButton(_detailsToggle, primary: false);
        _detailsToggle.FlatAppearance.BorderColor = Color.FromArgb(70, 72, 82);
        _detailsToggle.Text = "Details ▾";
        _detailsToggle.TabStop = false;
        _detailsToggle.SetBounds(144, 372, 110, 30);
        _detailsToggle.Click += (_, _) => SetDetailsVisible(!_detailsList.Visible);
        // Only the support view gets the "Open log" and "Details" buttons.
        _detailsToggle.Visible = _supportView;

        // Where the log is: visible whenever something went wrong.
        _openLogFolder.Text = L10n.T("Open log folder", "Άνοιγμα φακέλου log");
        _openLogFolder.AutoSize = true;
        _openLogFolder.Location = _supportView ? new Point(264, 378) : new Point(24, 378);
        _openLogFolder.LinkColor = Gold;
        _openLogFolder.ActiveLinkColor = GoldHover;
        _openLogFolder.VisitedLinkColor = Gold;
        _openLogFolder.TabStop = false;
        _openLogFolder.LinkClicked += (_, _) => OpenLogFolder();
        _openLogFolder.Visible = false;

        _detailsList.SetBounds(24, 446, 712, 172);
        _detailsList.BackColor = Surface;
        _detailsList.ForeColor = TextMain;
        _detailsList.BorderStyle = BorderStyle.None;
        _detailsList.Font = new Font("Consolas", 9f);
        _detailsList.IntegralHeight = false;
        _detailsList.Visible = false;

        var version = new Label
        {
            Text = $"Launcher {BuildConfig.Version}",
            Location = new Point(24, 410), AutoSize = true,
            ForeColor = Color.FromArgb(90, 90, 98), Font = new Font("Segoe UI", 8f)
        };

        Controls.AddRange([mark, title, subtitle, _gameFolder, _changeFolder, _status, _detail,
            _bar, _folderPanel, _variantPanel, _primary, _secondary, _openLog, _detailsToggle,
            _openLogFolder, version, _detailsList]);

        DoubleBuffered = true;
        MakeSeeThrough(this);
        UpdateGameFolder();
    }

    /// <summary>Makes every plain control transparent so the window's backdrop shows through.</summary>
    private static void MakeSeeThrough(Control parent)
    {
        foreach (Control c in parent.Controls)
        {
            if (c is Label or Panel or PictureBox or RadioButton) c.BackColor = Color.Transparent;
            MakeSeeThrough(c);
        }
    }

    /// <summary>The controls that must be see-through - for the layout tests.</summary>
    internal IEnumerable<Control> SeeThroughControls() => Descendants(this);
    internal static IEnumerable<Control> Descendants(Control parent)
    {
        foreach (Control c in parent.Controls)
        {
            if (c is Label or Panel or PictureBox or RadioButton) yield return c;
            foreach (Control d in Descendants(c)) yield return d;
        }
    }

    // The one place the log folder is opened, used by both controls.
    private void OpenLogFolder() => OpenFolder(_log.Directory);

    private static void StyleButton(Button button, bool primary)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = primary ? 0 : 1;
        button.FlatAppearance.BorderColor = Gold;
        button.BackColor = primary ? Gold : Surface;
        button.ForeColor = primary ? Color.FromArgb(24, 20, 6) : TextMain;
        button.FlatAppearance.MouseOverBackColor = primary ? GoldHover : Color.FromArgb(44, 46, 56);
        button.Cursor = Cursors.Hand;
        button.UseVisualStyleBackColor = false;
        button.EnabledChanged += (_, _) =>
            button.BackColor = !primary ? Surface : button.Enabled ? Gold : Color.FromArgb(70, 64, 44);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Shell.UseDarkTitleBar(Handle);
    }

    // --- One user action = one attempt: every failure is caught, logged, and shown. ---
    private async Task RunAsync(Func<Task> step)
    {
        try
        {
            await step();
        }
        catch (OperationCanceledException) when (_closing.IsCancellationRequested)
        {
            // The player closed the window while something was running; nothing more to show.
        }
        catch (LauncherException e) when (e.Kind == ErrorKind.GameNeedsElevation)
        {
            _log.Warn(e.Message);
            ShowError(UserMessages.For(e), L10n.T("Start as administrator", "Εκκίνηση ως διαχειριστής"),
                () => PlayAsync(elevated: true));
        }
        catch (LauncherException e) when (e.Kind == ErrorKind.ElevationCancelled)
        {
            _log.Warn(e.Message);
            ShowError(UserMessages.For(e), L10n.T("Play", "Παίξε"), () => PlayAsync(elevated: false));
        }
        catch (LauncherException e)
        {
            _log.Error($"{e.Kind}: {e.Message}", e);
            ShowError(UserMessages.For(e));
        }
        catch (Exception e)
        {
            _log.Error("Unexpected error", e);
            ShowError(UserMessages.For(ErrorKind.Unexpected));
        }
    }

    // Deciding the install folder once, then checking and moving on to the next step
    // (self update, folder choice, sync or play).
    private async Task CheckAndContinueAsync()
    {
        SetBusy(L10n.T("Checking for updates...", "Έλεγχος για ενημερώσεις..."));
        string? answer = null;
        // A second call comes only from Play/Repair/"Change folder", and by then the player has
        // already been asked once.
        if (!_folderDecided)
        {
            string? firstUsed = _engine.InstallPath;
            // _ownFolderProblem is a field so the reason found here is kept for later checks,
            // which skip this block.
            _source = _engine.DecideFolder(_exePath, out _ownFolderProblem, out var question);
            // The installed folder changed from the one used before: repoint the shortcut to
            // this copy.
            if (_source == FolderSource.OwnFolderKnown
                && firstUsed != null && !firstUsed.Equals(_engine.InstallPath, StringComparison.OrdinalIgnoreCase))
                RefreshShortcut(_exePath);

            string? detail = null;
            if (question != null)
            {
                var choice = AskFolder(question);
                answer = _engine.AnswerFolderQuestion(question, choice);
                detail = choice switch
                {
                    FolderAnswer.UseSaved => "saved, confirmed after the launcher was moved",
                    FolderAnswer.InstallHere when answer == null => "new copy next to the launcher",
                    _ => "to be chosen"
                };
            }
            else if (_source == FolderSource.OwnFolderNew)
            {
                detail = "own folder with game files, checked before anything is written";
            }

            _folderDecided = true;
            _engine.LogStartup(_exePath, _source, detail);
            UpdateGameFolder();
        }

        // The check runs off the UI thread: it can take anywhere from a second to a few.
        var status = await Task.Run(() => _engine.CheckAsync(_closing.Token));
        // The answer to the folder question takes precedence over the own-folder problem as the
        // hint shown with the folder choice.
        string? problem = answer ?? _ownFolderProblem;
        // The launcher's own folder already holds game files: it is looked at as a client
        // before anything is written there.
        if (status.Step != NextStep.SelfUpdate && _source == FolderSource.OwnFolderNew)
        {
            string? own = _engine.PendingOwnFolder;
            if (own != null)
            {
                // The source is switched before the client check. If that check returns false, the
                // own folder is not looked at again.
                _source = FolderSource.Saved;
                if (await CheckClientFolderAsync(own, ownFolder: true)) return;
            }
        }

        switch (status.Step)
        {
            case NextStep.SelfUpdate:
                await SelfUpdateAsync();
                break;
            case NextStep.ChooseFolder:
                ShowFolderChoice();
                if (problem != null) ShowFolderHint(problem, error: true);
                break;
            case NextStep.DriveMissing:
                ShowDriveMissing();
                break;
            case NextStep.Install:
                await SyncAsync(L10n.T("Getting the game ready...", "Προετοιμασία του παιχνιδιού..."), fullVerify: false);
                break;
            case NextStep.Update:
                await SyncAsync(L10n.T("Updating game files...", "Ενημέρωση αρχείων παιχνιδιού..."), fullVerify: false);
                break;
            default:
                ShowPlay(status.Notice);
                break;
        }
    }

    // The launcher replaces itself first, starts the new copy and closes; if the new copy
    // cannot be started, the old one is put back.
    private async Task SelfUpdateAsync()
    {
        SetBusy(L10n.T("Updating the launcher...", "Ενημέρωση του launcher..."));
        StartProgress();
        await Task.Run(() => _engine.SelfUpdateAsync(_exePath, new Reporter(this), _closing.Token));
        StopProgress();
        try
        {
            // The new copy is started and its handle released straight away; this window then
            // closes.
            Process.Start(new ProcessStartInfo(_exePath) { UseShellExecute = false })?.Dispose();
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // The old launcher is put back before the error is shown, so the next start runs a
            // working copy.
            SelfUpdater.Rollback(_exePath);
            throw new LauncherException(ErrorKind.Unexpected,
                "The updated launcher could not be started: " + e.Message, null, e);
        }
        Close();
    }

    private async Task ChangeFolderClickedAsync()
    {
        if (_previousFolder is { } previous)
        {
            _previousFolder = null;
            // "Back" puts the earlier folder back and runs the check, which resumes from whatever
            // state that folder is in.
            _engine.RestoreInstallFolder(previous);
            _folderPanel.Visible = false;
            await CheckAndContinueAsync();
            return;
        }

        string? current = _engine.InstallPath;
        // With no folder in use there is nothing to change from.
        if (current == null) return;
        _previousFolder = current;
        _log.Info("Player opened \"Change folder\" (current: " + current + ").");
        // The folder is cleared without being remembered, so quitting at the choice screen leaves
        // the earlier folder in place.
        _engine.ClearInstallFolder(removeState: false, remember: false);
        ShowFolderChoice();
    }

    // No game folder yet: the window shows the two ways forward by name - download the game,
    // or point at an existing High Five folder - together with the space the whole game needs
    // and where it would go.
    private void ShowFolderChoice()
    {
        StopProgress();
        _busy = false;
        _bar.Value = 0;
        long size = _engine.InstallSize;
        // One extra GiB is added as headroom; for example, a 6 GiB game asks for 7 GiB. A size of
        // 0 hides the line.
        long needed = size > 0 ? size + Engine.SafetyMarginBytes : 0;
        _status.ForeColor = TextMain;
        _variantPanel.Visible = false;
        _openLogFolder.Visible = false;
        HideSecondary();
        _status.Text = L10n.T("Welcome! One click and the download starts.", "Καλώς ήρθατε! Με ένα κλικ ξεκινά η λήψη.");
        _detail.Text = needed > 0
            ? L10n.T("The whole game needs about " + SpeedMeter.FormatSize(needed) + " of free space.",
                     "Ολόκληρο το παιχνίδι χρειάζεται περίπου " + SpeedMeter.FormatSize(needed) + " ελεύθερο χώρο.")
            : "";
        _downloadChoice.Text = L10n.T("Download the game", "Κατέβασμα του παιχνιδιού");
        _haveClientChoice.Text = L10n.T("I already have a High Five client", "Έχω ήδη client High Five");
        Engine.DownloadTarget recommended = _engine.FirstRunTarget();
        _folderLabel.Text = recommended.Problem == null
            ? L10n.T("The whole game goes into: ", "Ολόκληρο το παιχνίδι μπαίνει στο: ")
              + ProgressModel.ShortenMiddle(recommended.Path, 80)
            : "";
        _tips.SetToolTip(_folderLabel, recommended.Problem == null ? recommended.Path : "");
        ShowFolderHint(recommended.Problem ?? "", error: recommended.Problem != null);
        _folderPanel.Visible = true;
        _downloadChoice.Enabled = _haveClientChoice.Enabled = true;
        AcceptButton = null;
        // Clearing ActiveControl means neither big button is focused, so Enter or Space cannot
        // trigger a download by accident.
        ActiveControl = null; // keyboard focus stays off the controls: no highlight selected by default
        UpdateGameFolder();
    }

    // "Download the game": the recommended folder, or a folder picker when it is unusable.
    private async Task DownloadTheGameAsync()
    {
        Engine.DownloadTarget target = _engine.FirstRunTarget();
        if (target.Problem != null) { await PickFolderAsync(target.Problem); return; }
        // A non-null _previousFolder means the player came here through "Change folder…", so the
        // install folder is confirmed before anything is written.
        await DownloadWholeGameAsync(target.Path, choseThisFolder: _previousFolder != null);
    }

    private async Task PickFolderAsync(string? problem)
    {
        ShowFolderChoice();
        if (problem != null) ShowFolderHint(problem, error: true);
        string? folder = PickNewFolder();
        // The game always goes into a LanteNo subfolder of the picked folder, never straight into
        // it.
        if (folder != null) await DownloadWholeGameAsync(Path.Combine(folder, "LanteNo"),
            choseThisFolder: true);
    }

    // The target is resolved and validated off the UI thread; every problem found sends the
    // player back to picking a folder, before anything is written.
    private async Task DownloadWholeGameAsync(string folder, bool choseThisFolder)
    {
        Engine.DownloadTarget target = await Task.Run(() => _engine.ResolveTarget(folder));
        if (target.Problem != null)
        {
            _log.Info("The whole game cannot go to " + target.Path + ": " + target.Problem);
            await PickFolderAsync(target.Problem);
            return;
        }

        // The target already holds a High Five client, so it is previewed and updated rather than
        // downloaded again.
        if (target.Existing == ClientKind.HighFive)
        { await CheckClientFolderAsync(target.Path, ownFolder: false); return; }

        // The space check comes before the confirmation, so the player is never asked to confirm a
        // folder that cannot hold the game.
        string? shortfall = _engine.InstallSpaceShortfall(target.Path);
        if (shortfall != null) { await PickFolderAsync(shortfall); return; }

        if (choseThisFolder && !ConfirmNewFolder(target.Path, newInstall: true))
        { await PickFolderAsync(null); return; }

        string? rejected = await Task.Run(() => _engine.ValidateNewFolder(target.Path));
        if (rejected != null) { await PickFolderAsync(rejected); return; }

        if (!choseThisFolder) _log.Info("Player pressed Download the game: " + target.Path + ".");
        // A new install: the folder holds no client to verify file by file.
        _engine.SetInstallFolder(target.Path);
        // Once a new folder is in use there is nothing left for "Back" to return to.
        _previousFolder = null;
        _folderPanel.Visible = false;
        UpdateGameFolder();
        await SyncAsync(L10n.T("Getting the game ready...", "Προετοιμασία του παιχνιδιού..."),
            fullVerify: false);
    }

    // "I already have a High Five client": the player points at a folder instead of letting the
    // launcher pick one.
    private async Task HaveClientAsync()
    {
        string? folder = PickExistingFolder();
        if (folder == null) return;
        await CheckClientFolderAsync(folder, ownFolder: false);
    }

    /// <summary>
    /// Decides what a chosen folder means: a High Five client is previewed and, once the player
    /// agrees, becomes the install folder; anything else is refused without changing it.
    /// </summary>
    /// <param name="ownFolder">
    /// True when this is the folder the launcher itself sits in; false is returned when it turns
    /// out not to be a client, so the caller can carry on.
    /// </param>
    private async Task<bool> CheckClientFolderAsync(string folder, bool ownFolder)
    {
        // What gets remembered must be the path the engine will actually open.
        folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        string? offer = InstallFolderPolicy.RejectExisting(folder);
        if (offer != null)
        {
            // The launcher's own folder is not a client, so false lets CheckAndContinueAsync carry
            // on with its normal next step.
            if (ownFolder) return false;
            ShowFolderChoice();
            ShowFolderHint(offer, error: true);
            return true;
        }

        SetBusy(L10n.T("Looking at the folder...", "Έλεγχος του φακέλου..."));
        ClientDetection detection = await Task.Run(() => _engine.DetectClient(folder));
        // An own folder with no client in it is not an error; the caller falls back to the normal
        // flow.
        if (detection.Kind == ClientKind.None && ownFolder) return false;
        if (detection.Kind is ClientKind.None or ClientKind.OtherVersion)
        {
            // A High Five client below the folder the player pointed at is the better answer.
            string? child = !ownFolder && detection.Kind == ClientKind.None
                ? await Task.Run(() => _engine.HighFiveBelow(folder))
                : null;
            if (child != null)
            {
                int answer = Ask(
                    L10n.T("A High Five client was found inside this folder.", "Βρέθηκε client High Five μέσα σε αυτόν τον φάκελο."),
                    child + "\n\n" + L10n.T("Use this folder?", "Να χρησιμοποιηθεί αυτός ο φάκελος;"),
                    [L10n.T("Yes", "Ναι"), L10n.T("Choose another", "Άλλος φάκελος")]);
                _log.Info("Offered the High Five client below " + folder + ": " + child + "; player chose "
                          + (answer == 0 ? "it" : "another folder") + ".");
                // The child is checked as if the player had picked it, so it goes through the same
                // rejection, detection and preview steps.
                if (answer == 0) return await CheckClientFolderAsync(child, ownFolder: false);
                return await ChooseAnotherAsync(ownFolder);
            }

            string explanation = detection.Kind == ClientKind.OtherVersion
                ? L10n.T("This folder has a different Lineage 2 version.", "Αυτός ο φάκελος έχει διαφορετική έκδοση του Lineage 2.")
                : L10n.T("This folder does not contain a High Five client.", "Αυτός ο φάκελος δεν περιέχει client High Five.");
            int choice = Ask(explanation,
                folder + "\n\n" + L10n.T("Nothing was changed in it.", "Δεν άλλαξε τίποτα σε αυτόν."),
                [L10n.T("Choose another", "Άλλος φάκελος"), L10n.T("Download the whole game", "Κατέβασμα όλου του παιχνιδιού")]);
            _log.Info(folder + ": " + detection.Kind + "; player chose " + (choice == 1 ? "to download the whole game" : "another folder") + ".");
            if (choice == 1)
            {
                // Leaving the own folder first records it as the "Back" target and clears it, so
                // the download does not go into it.
                if (ownFolder) LeaveOwnFolder();
                await DownloadTheGameAsync();
                return true;
            }
            return await ChooseAnotherAsync(ownFolder);
        }

        // A client was found: preview what would change before anything is written.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
        // While this is set, Cancel and closing the window both go through StopSync instead of
        // killing the app.
        _syncStop = stop;
        _stopping = false;
        Engine.ClientPreview preview;
        try
        {
            SetBusy(L10n.T("Checking your High Five client...", "Έλεγχος του client High Five..."));
            StartProgress();
            ShowCancel();
            // Off the UI thread, so the window stays responsive while every file is checked.
            preview = await Task.Run(() => _engine.PreviewExistingAsync(folder, new Reporter(this), stop.Token));
            StopProgress();
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested && !_closing.IsCancellationRequested)
        {
            _syncStop = null;
            StopProgress();
            // Nothing had been confirmed or written by then.
            _log.Info("Check of an existing client stopped by the player; nothing was written there.");
            if (ownFolder) LeaveOwnFolder();
            ShowFolderChoice();
            if (_closeAfterStop) Close();
            return true;
        }
        finally
        {
            // This runs on every exit, including success and errors, so no stale source is left
            // for StopSync to cancel.
            _syncStop = null;
        }

        int files = preview.Plan.ToFetch.Count;
        int decision = Ask(L10n.T($"High Five client found: {L10n.Files(files)} to update ({SpeedMeter.FormatSize(preview.Plan.BytesToDownload)}). Continue?",
            $"Βρέθηκε client High Five: {L10n.Files(files)} για ενημέρωση ({SpeedMeter.FormatSize(preview.Plan.BytesToDownload)}). Συνέχεια;"),
            folder, [L10n.T("Yes", "Ναι"), L10n.T("Choose another", "Άλλος φάκελος")]);
        _log.Info($"Asked before the first write to {folder} ({files} file(s) to update): player chose {(decision == 0 ? "Yes" : "Choose another")}.");
        if (decision != 0) return await ChooseAnotherAsync(ownFolder);

        // A non-null result is the player-facing reason the client could not be adopted. The
        // install folder is not switched in that case.
        string? failure = _engine.AdoptExisting(preview);
        if (failure != null)
        {
            if (ownFolder) LeaveOwnFolder();
            ShowFolderChoice();
            ShowFolderHint(failure, error: true);
            return true;
        }
        _previousFolder = null;
        _folderPanel.Visible = false;
        UpdateGameFolder();
        // The preview's plan is passed on, so the update starts without planning again.
        await SyncAsync(L10n.T("Updating game files...", "Ενημέρωση αρχείων παιχνιδιού..."), fullVerify: false, ready: preview.Plan);
        return true;
    }

    // The folder turned out not to be usable: back to the folder choice, and - when the player
    // picked it - straight on to picking another one.
    private async Task<bool> ChooseAnotherAsync(bool ownFolder)
    {
        if (ownFolder) LeaveOwnFolder();
        ShowFolderChoice();
        if (!ownFolder && PickExistingFolder() is { } again) await CheckClientFolderAsync(again, false);
        return true;
    }

    /// <summary>
    /// The current folder is remembered only when no "Back" target exists yet, so Back still
    /// returns to the folder used before "Change folder…" was pressed.
    /// </summary>
    private void LeaveOwnFolder()
    {
        string? ours = _engine.InstallPath;
        if (ours != null && _previousFolder == null) { _previousFolder = ours; _engine.ClearInstallFolder(removeState: false, remember: false); }
        // FirstRun means a later check does not treat the launcher's folder as a client again.
        _source = FolderSource.FirstRun;
        UpdateGameFolder();
    }

    private string? BrowseExistingFolder()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = L10n.T("Choose your Lineage II High Five folder (the one that contains the system folder)",
                                 "Επιλέξτε τον φάκελο του Lineage II High Five (αυτόν που περιέχει τον φάκελο system)"),
            UseDescriptionForTitle = true,
            ShowNewFolderButton = false
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return null;
        string chosen = dialog.SelectedPath;
        // Pointing at the system folder itself also works: "…\Lineage2\system" is still the client.
        return Path.GetFileName(chosen).Equals("system", StringComparison.OrdinalIgnoreCase)
            ? Directory.GetParent(chosen)?.FullName ?? chosen
            : chosen;
    }

    // Where a new copy should go: the game folder is made inside the one the player points at.
    private string? BrowseNewFolder()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = L10n.T("Choose where the game should go (an LanteNo folder is made in it)", "Επιλέξτε πού θα μπει το παιχνίδι (μέσα δημιουργείται φάκελος LanteNo)"),
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true
        };
        return dialog.ShowDialog(this) == DialogResult.OK ? dialog.SelectedPath : null;
    }

    private void ShowSecondary(string text, Func<Task> action)
    {
        _secondary.Text = text;
        _secondaryAction = action;
        _secondary.Visible = true;
        _secondary.Enabled = true;
    }

    private void HideSecondary()
    {
        _secondary.Visible = false;
        _secondaryAction = null;
    }

    private void ShowFolderHint(string text, bool error)
    {
        _folderHint.ForeColor = error ? TextError : TextDim;
        _folderHint.Text = text;
    }

    // One sync attempt, with cancellation as a normal outcome rather than a crash.
    private async Task SyncAsync(string message, bool fullVerify, SyncPlan? ready = null)
    {
        SyncPlan plan;
        using (var stop = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token))
        {
            _syncStop = stop;
            _stopping = false;
            try
            {
                SetBusy(message);
                StartProgress();
                ShowCancel();
                // A plan handed in by the client preview is reused as it is, so the folder is not
                // scanned a second time.
                plan = ready ?? await Task.Run(() => _engine.PlanAsync(fullVerify, new Reporter(this), stop.Token));
                StopProgress();

                // Catches a Cancel pressed in the gap between planning and applying, so no write
                // begins after the player asked to stop.
                stop.Token.ThrowIfCancellationRequested();
                // StopProgress above ended the planning display, and the apply phase needs its own
                // busy state, progress reset and Cancel button.
                SetBusy(message);
                StartProgress();
                ShowCancel();
                await Task.Run(() => _engine.ApplyAsync(plan, new Reporter(this), stop.Token));
                StopProgress();
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested && !_closing.IsCancellationRequested)
            {
                // The player pressed Cancel: stop here, in a safe state, and say so honestly.
                _syncStop = null;
                StopProgress();
                _log.Info("Sync stopped by the player; it resumes at the next check.");
                ShowStopped();
                if (_closeAfterStop) Close();
                return;
            }
            finally
            {
                _syncStop = null;
            }

            if (_shellIntegration)
                Shell.CreateDesktopShortcut(Shell.InstallSelf(_exePath, _engine.InstallPath!, _log), _log);
            ShowPlay(plan.ToQuarantine.Count == 0 ? null :
                L10n.T($"{plan.ToQuarantine.Count} unknown program file(s) were moved out of the game folder (to .launcher\\quarantine).", $"{plan.ToQuarantine.Count} άγνωστα αρχεία προγραμμάτων μεταφέρθηκαν έξω από τον φάκελο του παιχνιδιού (στο .launcher\\quarantine)."));
            // The player closed the window while the sync was finishing on its own, so the
            // deferred close happens now.
            if (_closeAfterStop) Close();
        }
    }

    private void ShowCancel()
    {
        ShowSecondary(L10n.T("Cancel", "Ακύρωση"), () =>
        {
            StopSync();
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Cancels the running download or verification. Synchronous on the UI thread; the worker
    /// the player is waiting on sees the token at the next file boundary.
    /// </summary>
    private void StopSync()
    {
        var stop = _syncStop;
        // A second Cancel press, or a window close during the stop, must not log again or cancel
        // twice.
        if (stop == null || _stopping) return;
        _stopping = true;
        if (!_closeAfterStop) _log.Info("Player pressed Cancel: stopping the sync safely.");
        // Without this the next tick would replace "Stopping safely…" with progress numbers.
        _progressActive = false;
        _bar.Marquee = true;
        _status.ForeColor = TextMain;
        _status.Text = L10n.T("Stopping safely…", "Ασφαλής διακοπή…");
        _detail.Text = L10n.T("The file being written is finished or left untouched; nothing is left half-written.",
                              "Το αρχείο που γράφεται ολοκληρώνεται ή μένει ανέγγιχτο· τίποτα δεν μένει μισό.");
        _secondary.Text = L10n.T("Stopping…", "Διακοπή…");
        _secondary.Enabled = false;
        // This runs last, after the UI already says it is stopping. The worker only sees the token
        // at its next check, so the window can stay in this state for a while.
        stop.Cancel();
    }

    // What the window shows after the player stops a sync:
    //
    // - a game that is already installed goes back to Play;
    // - otherwise Continue runs the check again, which resumes the download where it stopped.
    private void ShowStopped()
    {
        if (_engine.IsInstalled())
        {
            ShowPlay(L10n.T("Check stopped. Nothing was changed.", "Ο έλεγχος σταμάτησε. Δεν άλλαξε τίποτα."));
            return;
        }

        StopProgress();
        _bar.Marquee = false;
        _status.ForeColor = TextMain;
        _status.Text = L10n.T("Stopped. The game files are not complete yet.", "Σταμάτησε. Τα αρχεία του παιχνιδιού δεν είναι ακόμη πλήρη.");
        _detail.Text = L10n.T("Everything already checked or downloaded is kept. Continue picks up where it stopped.",
                              "Ό,τι ελέγχθηκε ή κατέβηκε κρατιέται. Η Συνέχεια ξεκινά από εκεί που σταμάτησε.");
        _openLogFolder.Visible = false;
        _folderPanel.Visible = false;
        _variantPanel.Visible = false;
        // Continue simply runs the check again: the check is what resumes.
        _primary.Text = L10n.T("Continue", "Συνέχεια");
        _primary.Enabled = true;
        _primaryAction = CheckAndContinueAsync;
        HideSecondary();
        AcceptButton = null;
        ActiveControl = null;
        _busy = false;
        UpdateGameFolder();
    }

    private bool ConfirmNewFolder(string folder, bool newInstall)
    {
        bool accepted = ConfirmFolder(folder, newInstall);
        _log.Info($"Asked before the first write to {folder}: player chose {(accepted ? "Yes" : "Choose another")}.");
        return accepted;
    }

    private bool ConfirmFolderDialog(string folder, bool newInstall)
    {
        string size = SpeedMeter.FormatSize(_engine.DownloadSize);
        return Ask(
            newInstall
                ? L10n.T("Install the game in this folder?", "Εγκατάσταση του παιχνιδιού σε αυτόν τον φάκελο;")
                : L10n.T("Update the game in this folder?", "Ενημέρωση του παιχνιδιού σε αυτόν τον φάκελο;"),
            folder + "\n\n" + (newInstall
                ? L10n.T("The launcher downloads the whole game into it (" + size + ").", "Ο launcher κατεβάζει εκεί ολόκληρο το παιχνίδι (" + size + ").")
                : L10n.T("The launcher checks every file and replaces the ones that differ from ours.", "Ο launcher ελέγχει κάθε αρχείο και αντικαθιστά όσα διαφέρουν από τα δικά μας.")),
            [L10n.T("Yes", "Ναι"), L10n.T("Choose another", "Άλλος φάκελος")]) == 0;
    }

    private int AskDialog(string heading, string text, string[] buttons)
    {
        var options = buttons.Select(b => new TaskDialogButton(b)).ToList();
        var page = new TaskDialogPage
        {
            Caption = "LanteNo",
            Heading = heading,
            Text = text,
            AllowCancel = true,
            DefaultButton = options[^1]
        };
        foreach (var option in options) page.Buttons.Add(option);
        var button = TaskDialog.ShowDialog(this, page);
        // Closing the dialog means "leave it alone", which is every caller's non-destructive
        // option.
        return options.IndexOf(button ?? options[^1]);
    }

    // --- What the window shows in each state ---
    private void ShowPlay(string? notice)
    {
        StopProgress();
        _bar.Value = 1;
        _status.ForeColor = TextMain;
        _status.Text = L10n.T("Ready to play.", "Έτοιμο για παιχνίδι.");
        _detail.Text = notice ?? "";
        _openLogFolder.Visible = false;
        _folderPanel.Visible = false;
        _primary.Text = L10n.T("Play", "Παίξε");
        _primary.Enabled = true;
        _primaryAction = () => PlayAsync(elevated: false);
        if (_engine.Manifest != null && _engine.InstallPath != null)
            ShowSecondary(L10n.T("Repair", "Επισκευή"), () =>
                SyncAsync(L10n.T("Repairing: checking every game file...", "Επισκευή: έλεγχος κάθε αρχείου του παιχνιδιού..."),
                    fullVerify: true));
        else
            HideSecondary();
        AcceptButton = null;
        ActiveControl = null;
        _busy = false;
        _model.SetReady();
        UpdateGameFolder();
        ShowSettings();
    }

    // Settings: one row per group the engine reports, each group's options as a row of radio
    // buttons. Whichever groups exist appear.
    private void ShowSettings()
    {
        var choices = _engine.InstallPath != null ? _engine.Choices : Array.Empty<VariantChoice>();
        // Controls.Clear only detaches the controls, so the old rows are disposed first to release
        // their handles.
        foreach (var child in _variantPanel.Controls.Cast<Control>().ToList()) child.Dispose();
        _variantPanel.Controls.Clear();
        _variantRows.Clear();
        // With no folder in use the choices list is empty and the settings stay hidden.
        _variantPanel.Visible = choices.Count > 0;
        if (choices.Count == 0) return;

        // Rows are sized for exactly what is being shown; each row starts with its own title.
        float scale = _variantPanel.Width / 712f;
        int Px(int v) => (int)Math.Round(v * scale);
        // All rows fit within the panel's 100 design pixels. One group gets 48, and three groups
        // get 33 each.
        int rowHeight = Math.Min(48, 100 / choices.Count);

        for (int i = 0; i < choices.Count; i++)
        {
            var group = choices[i].Group;
            var row = new Panel { BackColor = Color.Transparent };
            row.SetBounds(0, Px(i * rowHeight), _variantPanel.Width, Px(rowHeight));
            var groupTitle = new Label
            {
                Text = group.Title + ":", ForeColor = TextMain, AutoSize = true,
                Location = new Point(0, Px(3))
            };
            row.Controls.Add(groupTitle);
            int x = Px(96);
            var options = new List<RadioButton>();
            foreach (var option in group.Options)
            {
                var button = new RadioButton
                {
                    Text = option.Title, Tag = option.Id,
                    Checked = option.Id == choices[i].Selected.Id,
                    AutoSize = true, ForeColor = TextMain, BackColor = Color.Transparent
                };
                button.FlatStyle = FlatStyle.Flat;
                button.Cursor = Cursors.Hand;
                button.Location = new Point(x, Px(1));
                button.Click += async (_, _) => await RunAsync(() => SettingClickedAsync(group, option));
                row.Controls.Add(button);
                options.Add(button);
                // Options are laid out left to right at their natural widths, with 18 design
                // pixels between them.
                x += button.PreferredSize.Width + Px(18);
            }
            var hint = new Label
            {
                ForeColor = TextError, Font = SmallFont, AutoSize = true,
                Location = new Point(x + Px(6), Px(4))
            };
            var description = new Label
            {
                Text = group.Description ?? "", ForeColor = TextDim, Font = SmallFont, AutoEllipsis = true
            };
            description.SetBounds(Px(96), Px(25), _variantPanel.Width - Px(96), Px(20));
            row.Controls.AddRange([hint, description]);
            _variantPanel.Controls.Add(row);
            _variantRows.Add(new VariantRow(group.Id, groupTitle, options, hint, description));
        }

        // These rows are built after the form-wide pass, so they are made see-through here.
        MakeSeeThrough(_variantPanel);
        UpdateSettingsLock();
    }

    // While the game is running the settings cannot be changed: every row is locked and says why.
    private void UpdateSettingsLock()
    {
        // Every refresh resets the poll counter, so the next check comes 8 ticks after this one.
        _ticksSinceGameCheck = 0;
        if (_variantRows.Count == 0) return;
        bool gameRunning = _engine.IsGameRunning();
        foreach (var row in _variantRows)
        {
            SetLocked(row, gameRunning);
            row.Hint.Text = gameRunning ? CloseGameHint(row.Title.Text) : "";
        }
    }

    private static void SetLocked(VariantRow row, bool locked)
    {
        foreach (var option in row.Options)
        {
            // AutoCheck off stops the click from changing the selection. SettingClickedAsync
            // checks the same flag, since Click still fires.
            option.AutoCheck = !locked;
            option.Cursor = locked ? Cursors.Default : Cursors.Hand;
        }
    }

    private static string CloseGameHint(string title) =>
        L10n.T("Close the game to change " + title.TrimEnd(':').ToLowerInvariant() + ".",
               "Κλείστε το παιχνίδι για να αλλάξετε: " + title.TrimEnd(':') + ".");

    // Clicking a radio button writes the selection right away (SetVariant), but does NOT sync by
    // itself: the player sees what an update would change and presses Update.
    private async Task SettingClickedAsync(VariantGroup group, VariantOption option)
    {
        // AutoCheck is cleared while the rows are locked: a click that still arrives must not
        // write a setting.
        if (_busy || !Row(group.Id).Options[0].AutoCheck) return;
        try
        {
            // False means nothing changed, so no preview is needed.
            if (!_engine.SetVariant(group.Id, option.Id)) return;
        }
        catch (LauncherException e) when (e.Kind == ErrorKind.GameRunning)
        {
            // The game is running: back to exactly what was showing.
            _log.Warn(e.Message);
            // Resets every row from the engine's own state, undoing the radio button the click had
            // already checked.
            var current = _engine.Choices.ToDictionary(c => c.Group.Id, c => c.Selected.Id);
            foreach (var row in _variantRows)
                foreach (var button in row.Options)
                    button.Checked = current.GetValueOrDefault(row.GroupId) == (string?)button.Tag;
            UpdateSettingsLock();
            foreach (var row in _variantRows.Where(r => r.GroupId == group.Id))
                row.Hint.Text = CloseGameHint(row.Title.Text);
            return;
        }

        // The rows stay locked and Play stays off while the preview plan is built, so a second
        // click cannot start another preview; the window is busy, so Repair and "Change folder"
        // cannot start under it either.
        foreach (var row in _variantRows) SetLocked(row, true);
        _primary.Enabled = false;
        _busy = true;
        HideSecondary();
        UpdateGameFolder();
        // No reporter and no Cancel button are used here. Only closing the window stops this
        // preview.
        SyncPlan preview = await Task.Run(() =>
            _engine.PlanAsync(false, null, _closing.Token));

        if (preview.IsEmpty)
        {
            ShowPlay(null);
            return;
        }

        // ShowPlay resets the whole window first; the lines below then replace its text and button
        // with the Update offer.
        ShowPlay(null);
        _status.Text = L10n.T(group.Title + " set to " + option.Title + ". Press Update to apply.",
                              group.Title + ": " + option.Title + ". Πατήστε Ενημέρωση για να εφαρμοστεί.");
        _detail.Text = DescribePlan(preview);
        _bar.Value = 0;
        _primary.Text = L10n.T("Update", "Ενημέρωση");
        _primaryAction = () => SyncAsync(L10n.T("Updating game files...", "Ενημέρωση αρχείων παιχνιδιού..."),
            fullVerify: false);
        // Repair is hidden so the only action offered is the pending Update.
        HideSecondary();
    }

    // What a press of Update would change, in the same two groups SyncPlan has.
    private static string DescribePlan(SyncPlan plan)
    {
        var parts = new List<string>();
        if (plan.ToRemove.Count > 0)
            parts.Add(L10n.T("removes ", "αφαιρεί ") + L10n.Files(plan.ToRemove.Count) + " (" +
                      SpeedMeter.FormatSize(plan.ToRemove.Sum(f => f.Size)) + ")");
        if (plan.ToFetch.Count > 0)
            parts.Add(L10n.T("downloads ", "κατεβάζει ") + L10n.Files(plan.ToFetch.Count) + " (" +
                      SpeedMeter.FormatSize(plan.BytesToDownload) + ")");
        return parts.Count == 0 ? "" : L10n.T("Update ", "Η ενημέρωση ") + string.Join(L10n.T(" and ", " και "), parts) + ".";
    }

    // Starts the game and closes the window.
    private Task PlayAsync(bool elevated)
    {
        var client = _engine.Play(elevated);
        // Only the handle to the started process is released; the game keeps running after the
        // window closes.
        client?.Dispose();
        Close();
        return Task.CompletedTask;
    }

    private void SetBusy(string message)
    {
        _status.ForeColor = TextMain;
        _status.Text = message;
        _detail.Text = "";
        _openLogFolder.Visible = false;
        _primary.Text = L10n.T("Please wait", "Περιμένετε");
        _primary.Enabled = false;
        _primaryAction = null;
        HideSecondary();
        _folderPanel.Visible = false;
        _variantPanel.Visible = false;
        // Enter does nothing - the window's Enter must never start something the player did not press.
        AcceptButton = null;
        _busy = true;
        _bar.Marquee = true;
        // Taking the folder away while a sync is writing into it would be a race the sync always
        // wins, so "Change folder" is disabled while busy.
        UpdateGameFolder();
    }

    // --- Errors: short text for the player, full technical message in the log ---
    private void ShowError(string message) =>
        ShowError(message, L10n.T("Retry", "Ξανά"), CheckAndContinueAsync);

    // The drive the game is on is missing: say which one it is and where the game is; Retry
    // checks again, so once the drive is plugged back in, the same window can keep going.
    private void ShowDriveMissing()
    {
        string dir = _engine.InstallPath!;
        // A path of "E:\Games\LanteNo" shows as "E:".
        string drive = Path.GetPathRoot(dir)!.TrimEnd('\\');
        ShowError(L10n.T($"Drive {drive} is not available.", $"Ο δίσκος {drive} δεν είναι διαθέσιμος."),
            L10n.T("Retry", "Ξανά"), () =>
        {
            // The agreed folder has become unusable - the next attempt has to ask again.
            _folderDecided = false;
            return CheckAndContinueAsync();
        });
        _detail.Text = L10n.T("Your game is in " + ProgressModel.ShortenMiddle(dir, 48) + ". Plug the drive in and press Retry.",
                              "Το παιχνίδι είναι στο " + ProgressModel.ShortenMiddle(dir, 48) + ". Συνδέστε τον δίσκο και πατήστε Ξανά.");
        _openLogFolder.Visible = false;
    }

    private void ShowError(string message, string buttonText, Func<Task> action)
    {
        StopProgress();
        _bar.Marquee = false;
        _status.ForeColor = TextError;
        _status.Text = message;
        _detail.Text = L10n.T("If this keeps happening, click \"Open log folder\" and send us the file launcher.log.", 
                              "Αν αυτό συνεχίζει, πατήστε «Άνοιγμα φακέλου log» και στείλτε μας το αρχείο launcher.log.");
        _openLogFolder.Visible = true;
        _folderPanel.Visible = false;
        _variantPanel.Visible = false;
        _primary.Text = buttonText;
        _primary.Enabled = true;
        _primaryAction = action;
        HideSecondary();
        AcceptButton = null;
        ActiveControl = null;
        _busy = false;
        UpdateGameFolder();
        // A window the player closed during the stop: the error is in the log, and there is
        // nobody to show it to.
        if (_closeAfterStop) Close();
    }

    private void UpdateGameFolder()
    {
        string? installed = _engine.InstallPath;
        // Empty while no folder exists at all.
        _gameFolder.Text = installed == null && _previousFolder == null ? "" :
            L10n.T("Game folder:  ", "Φάκελος παιχνιδιού:  ") + (installed != null
                ? ProgressModel.ShortenMiddle(installed, 72)
                : L10n.T("choose a new one (now: ", "επιλέξτε νέο (τώρα: ")
                  + ProgressModel.ShortenMiddle(_previousFolder!, 52) + ")");
        _tips.SetToolTip(_gameFolder, installed ?? _previousFolder ?? "");
        if (_previousFolder != null)
        {
            _changeFolder.Text = L10n.T("Back", "Πίσω");
            _changeFolder.Visible = true;
            // "Back" is disabled while busy so the folder cannot change under a running operation.
            _changeFolder.Enabled = !_busy;
            return;
        }
        _changeFolder.Text = L10n.T("Change folder…", "Αλλαγή φακέλου…");
        // "Change folder…" only appears once there is a folder to change from.
        _changeFolder.Visible = installed != null;
        _changeFolder.Enabled = !_busy;
    }

    // The details list under the window: it holds only what is happening right now, so an
    // ordinary window-sized list is all it takes.
    private void SetDetailsVisible(bool visible)
    {
        _detailsList.Visible = visible;
        _detailsToggle.Text = visible ? "Details ▴" : "Details ▾";
        ClientSize = new Size(ClientSize.Width, visible ? ExpandedHeight : CollapsedHeight);
        // -1 never equals a real version, so the next tick refills the list even if nothing
        // changed while it was hidden.
        _shownDetailsVersion = -1;
        OnTick();
    }

    // --- Download progress: shown exactly as reported. ---
    private int _shownDetailsVersion = -1;

    // Asked when the launcher was started from a new place and a game installed earlier was found.
    private FolderAnswer AskFolderDialog(FolderQuestion question)
    {
        var saved = new TaskDialogCommandLinkButton(L10n.T("Use the existing game", "Χρήση του υπάρχοντος παιχνιδιού"), question.SavedFolder);
        var fresh = new TaskDialogCommandLinkButton(L10n.T("Install a new copy here", "Νέα εγκατάσταση εδώ"), question.NewFolderHere);
        var other = new TaskDialogCommandLinkButton(L10n.T("Choose another folder…", "Άλλος φάκελος…"));
        var page = new TaskDialogPage
        {
            Caption = "LanteNo",
            Heading = L10n.T("Which game folder should the launcher use?", "Ποιον φάκελο παιχνιδιού να χρησιμοποιήσει ο launcher;"),
            Text = L10n.T("The launcher was started from a new place, and a game installed earlier was found.", "Ο launcher ξεκίνησε από νέα θέση και βρέθηκε παιχνίδι που είχε εγκατασταθεί νωρίτερα."),
            Buttons = { saved, fresh, other },
            AllowCancel = false
        };
        var button = TaskDialog.ShowDialog(this, page);
        // With AllowCancel off, any result other than the two named buttons counts as keeping the
        // saved folder.
        return button == fresh ? FolderAnswer.InstallHere
            : button == other ? FolderAnswer.ChooseAnother
            : FolderAnswer.UseSaved;
    }

    private void StartProgress()
    {
        // Drops the previous operation's last snapshot, so a new phase never starts by showing
        // stale numbers. Until the first report arrives the bar stays a marquee.
        lock (_progressGate) _latest = null;
        _model.Reset();
        _progressActive = true;
    }

    private void StopProgress()
    {
        _progressActive = false;
        _bar.Marquee = false;
    }

    private void OnTick()
    {
        // The queue is drained fully on each tick, so a burst of file events is applied in one go
        // rather than one per tick.
        while (_activities.TryDequeue(out var activity))
            _model.Add(activity, DateTime.Now);

        if (_detailsList.Visible && _shownDetailsVersion != _model.DetailsVersion)
        {
            _shownDetailsVersion = _model.DetailsVersion;
            _detailsList.BeginUpdate();
            _detailsList.Items.Clear();
            _detailsList.Items.AddRange(_model.Details.ToArray<object>());
            _detailsList.EndUpdate();
        }

        // Whether the game is running - polled every eight ticks (~2 s) rather than every tick.
        if (_variantPanel.Visible && ++_ticksSinceGameCheck >= 8) UpdateSettingsLock();

        if (!_progressActive) return;
        EngineProgress? latest;
        lock (_progressGate) latest = _latest;
        // No report has come in yet for this phase, so the marquee set by SetBusy stays.
        if (latest is not { } snapshot) return;

        _model.Update(snapshot, _clock.Elapsed);
        _bar.Marquee = false;
        _bar.Value = _model.Fraction;
        // The full per-phase breakdown is support-only: the player sees the simple progress line.
        _status.Text = _supportView ? _model.PhaseLine : _model.SimpleLine;
        _detail.Text = _supportView ? _model.TotalsLine : "";
    }

    private sealed record VariantRow(string GroupId, Label Title, List<RadioButton> Options, Label Hint, Label Description);

    // Hands the worker's latest progress to the UI thread, which picks it up on the next tick.
    private sealed class Reporter : IProgress<EngineProgress>
    {
        private readonly MainForm _form;

        public Reporter(MainForm form)
        {
            _form = form;
        }

        public void Report(EngineProgress value)
        {
            // Only the newest snapshot is kept. Reports that arrive between two ticks overwrite
            // each other, and the UI shows the last one.
            lock (_form._progressGate) _form._latest = value;
        }
    }
}
