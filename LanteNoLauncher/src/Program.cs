/*
 * Starts the launcher: reads the arguments for an optional local test, stops if another launcher
 * already holds the mutex, sets up a log folder with exception logging, and calls
 * SelfUpdater.Cleanup before anything else runs. It then builds an Engine and runs MainForm. A
 * local test swaps the trusted keys, manifest source, settings folder and shell integration. A
 * LauncherException thrown while setting up or running is logged and shown to the user.
 */
using System.IO;
using LanteNo.Launcher.Core;

namespace LanteNo.Launcher;

internal static class Program
{
    // Pass this on the command line to open on the support view instead.
    public const string DetailsOption = "--details";

    // Pure: decide whether a set of arguments asked for the support view.
    public static bool WantsSupportView(IReadOnlyList<string> args)
    {
        // Matches in any position and any case, so "--DETAILS" also opens the support view.
        return args.Any(a => a.Equals(DetailsOption, StringComparison.OrdinalIgnoreCase));
    }

    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();

        // A parse error exits here, before the mutex, folder or log exist.
        var test = LocalTest.Parse(args, LocalTest.Compiled, out var error);
        if (error != null)
        {
            MessageBox.Show(error, "LanteNo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // One launcher at a time: a second click must not fight over the same files.
        using var mutex = new Mutex(true, "Local\\DortaDor", out var firstInstance);
        // The using keeps the mutex held until Main returns, which is after Application.Run ends.
        if (!firstInstance)
        {
            MessageBox.Show(L10n.T("The LanteNo launcher is already open.", "Ο launcher του LanteNo είναι ήδη ανοιχτός."), "LanteNo",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // A test drive keeps its own folder so it neither reads nor writes the live install's.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            test == null ? "DortaDor" : "DortaDor-localtest");
        var log = new FileLog(Path.Combine(dir, "logs"));
        // CatchException sends UI-thread exceptions to ThreadException, so they are logged there.
        // Non-UI ones reach UnhandledException, where a non-Exception object arrives as null.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => log.Error("Unhandled UI exception", e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => log.Error("Unhandled exception", e.ExceptionObject as Exception);

        var runningPath = Environment.ProcessPath!; // exactly what the operating system reports
        SelfUpdater.Cleanup(runningPath);

        try
        {
            var trust = BuildConfig.Trust();
            if (test != null)
            {
                // Keeps the configured URLs but trusts only the test's public key.
                trust = new TrustConfig(trust.Urls, new[] { test.PublicKey });
                log.Warn($"LOCAL TEST: manifest from {test.ManifestFile}; settings in {dir}"
                         + (test.ObjectDir == null ? "." : $"; release files from {test.ObjectDir} where present."));
            }

            var engine = new Engine(new EngineOptions
            {
                Trust = trust,
                LauncherVersion = BuildConfig.Version,
                ConfigDir = dir,
                Http = HttpFactory.Create(),
                Log = log,
                ManifestSource = test == null ? null : ct => File.ReadAllBytesAsync(test.ManifestFile, ct),
                LocalObjectDir = test?.ObjectDir,
                ThrowawayFolders = Shell.ThrowawayFolders
            });
            var details = WantsSupportView(args);
            if (details) log.Info("Started with --details: the support view.");

            // Shell integration is off during a test drive.
            var form = new MainForm(engine, log, runningPath, shellIntegration: test == null, supportView: details);
            if (test != null) form.Text = "LanteNo  [LOCAL TEST - not the live release]";

            Application.Run(form);
        }
        catch (LauncherException ex)
        {
            // Version and path are logged because the message box shows only the user-facing text.
            log.Error($"Launcher {BuildConfig.Version} started from {runningPath} but could not start up", ex);
            MessageBox.Show(UserMessages.For(ex), "LanteNo", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
