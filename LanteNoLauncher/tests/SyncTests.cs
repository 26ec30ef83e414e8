using System.ComponentModel;
using LanteNo.Launcher.Core;
using LanteNo.Launcher.Core.Tests;

namespace LanteNo.Launcher.Tests;

public class SyncTests
{
    [Fact]
    public void SettingClick_OffersUpdateWithWhatItChanges_AndUpdateAppliesIt() => Window.Run(w =>
    {
        var modern = TestRelease.Bytes("modern", 1200);
        // "modern" adds its own interface file and omits textures/copy.utx; "classic" is the
        // default and changes nothing.
        w.Release.Variants =
        [
            new VariantGroup
            {
                Id = "interface", Title = "Interface", Default = "classic",
                Options =
                [
                    new VariantOption { Id = "classic", Title = "Classic" },
                    new VariantOption { Id = "modern", Title = "Modern", Files = [w.Release.Entry("system/interface.u", modern)], Omit = ["textures/copy.utx"] },
                ],
            },
        ];
        // Published before installing, so the installed game starts on the default option.
        w.Release.Publish();
        w.Wait(w.Release.InstalledAsync());
        w.Open();
        w.UntilReady();
        Assert.Equal(["Classic", "Modern"], w.Form.SettingOptions("interface"));

        // Choosing an option only builds a preview; nothing is written until Update is pressed.
        w.Form.ClickSetting("interface", "modern");
        // While the preview is built, neither Repair nor "Change folder" can start under it.
        Assert.Equal("", w.Form.SecondaryText);
        Assert.False(w.Form.ChangeFolderEnabled);
        w.Until(() => w.Form.PrimaryText == "Update", "the Update offer");

        Assert.Equal("Interface set to Modern. Press Update to apply.", w.Form.StatusText);
        // The omitted file is removed and the 1200-byte one downloaded: 1200 / 1024 shows as 1.2
        // KB.
        Assert.Equal("Update removes 1 file (4.9 KB) and downloads 1 file (1.2 KB).", w.Form.DetailText);
        w.Form.ClickPrimary();
        w.UntilReady();
        Assert.Equal(modern, File.ReadAllBytes(Path.Combine(w.Release.Install, "system/interface.u")));
        Assert.Equal("Modern", w.Form.SelectedSetting("interface"));
    });

    [Fact]
    public void Repair_ChecksEveryFileAgain_ThenPlayStartsTheGame() => Window.Run(w =>
    {
        w.Wait(w.Release.InstalledAsync());
        var file = Path.Combine(w.Release.Install, "maps/b.unr");
        // The write time is restored after the change, so the change cannot be seen from the
        // file's date; only Repair's check of every file finds it.
        var written = File.GetLastWriteTimeUtc(file);
        File.WriteAllBytes(file, new byte[2000]);
        File.SetLastWriteTimeUtc(file, written);
        w.Open();
        w.UntilReady();
        Assert.Equal("Repair", w.Form.SecondaryText);

        w.Form.ClickSecondary();
        Assert.StartsWith("Repairing", w.Form.StatusText);
        w.UntilReady();
        Assert.Equal(w.Release.Base["maps/b.unr"], File.ReadAllBytes(file));

        // This start failure must turn into an offer to start as administrator rather than a plain
        // error.
        w.Release.Start = start => throw new Win32Exception(740);
        w.Form.ClickPrimary();
        w.Until(() => w.Form.PrimaryText == "Start as administrator", "the elevation offer");
        // The second attempt is recorded instead of run, so its verb can be asserted.
        w.Release.Start = start => { w.Release.Started.Add(start); return null; };
        w.Form.ClickPrimary();
        Assert.Equal("runas", Assert.Single(w.Release.Started).Verb);
    });

    [Fact]
    public void Cancel_DuringADownload_StopsSafely_AndContinueFinishesIt() => Window.Run(w =>
    {
        using var downloading = new ManualResetEventSlim();
        using var hold = new ManualResetEventSlim();
        // Each file request signals that it started, then blocks until released, so Cancel arrives
        // mid-download.
        w.Release.Fault = request =>
        {
            if (request.RequestUri!.AbsolutePath.StartsWith("/files/"))
            {
                downloading.Set();
                hold.Wait();
            }
            return null;
        };
        w.Open();
        w.Until(() => w.Form.FolderChoiceVisible, "the first-run screen");
        w.Form.ClickDownloadChoice();
        w.Until(() => w.Form.SyncRunning && downloading.IsSet, "a download");

        Assert.Equal("Cancel", w.Form.SecondaryText);
        // The status changes at once, while the download is still blocked.
        w.Form.ClickSecondary();
        Assert.Equal("Stopping safely…", w.Form.StatusText);
        // Releasing the request lets the stop complete.
        hold.Set();
        w.Until(() => w.Form.PrimaryText == "Continue", "the stopped screen");

        Assert.Equal("Stopped. The game files are not complete yet.", w.Form.StatusText);
        // A cancelled install never counts as installed.
        Assert.False(w.Engine.IsInstalled());
        w.Release.Fault = null;
        // Continue resumes the same install rather than starting over.
        w.Form.ClickPrimary();
        w.UntilReady();
        Assert.True(w.Engine.IsInstalled());
    });
}
