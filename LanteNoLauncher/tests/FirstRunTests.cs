using LanteNo.Launcher.Core;

namespace LanteNo.Launcher.Tests;

public class FirstRunTests
{
    [Fact]
    public void FirstRun_ShowsBothChoices_AndDownloadsTheGameIntoTheFolderItNamed() => Window.Run(w =>
    {
        // A fresh release leaves the launcher's folder empty, so first run offers that folder
        // itself as the install target.
        var target = Path.GetDirectoryName(w.Release.Exe)!;
        w.Open();
        w.Until(() => w.Form.FolderChoiceVisible, "the first-run screen");

        Assert.Equal("Download the game", w.Form.DownloadChoiceText);
        Assert.Equal("I already have a High Five client", w.Form.HaveClientChoiceText);
        Assert.Equal("The whole game goes into: " + target, w.Form.DownloadIntoText);
        // Choosing "Download" goes straight to the install: no folder picker and no confirmation
        // are expected here.
        w.Form.ClickDownloadChoice();
        w.UntilReady();

        Assert.Equal("Play", w.Form.PrimaryText);
        Assert.Equal(target, w.Engine.InstallPath);
        // Byte-for-byte against the published base, not just the file's presence.
        Assert.Equal(w.Release.Base["maps/a.unr"], File.ReadAllBytes(Path.Combine(target, "maps/a.unr")));
    });
}
