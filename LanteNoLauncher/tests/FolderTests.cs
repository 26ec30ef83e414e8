namespace LanteNo.Launcher.Tests;

public class FolderTests
{
    [Fact]
    public void HaveAClient_PreviewsConfirmsAdoptsAndUpdatesIt() => Window.Run(w =>
    {
        var client = w.Release.CopyClient(Path.Combine(w.Release.Root, "Lineage II"));
        // Overwriting one file with 2000 zero bytes leaves exactly one file out of date, so the
        // preview must report exactly one.
        File.WriteAllBytes(Path.Combine(client, "maps/b.unr"), new byte[2000]);
        var asked = new List<string>();
        w.Open();
        w.Form.PickExistingFolder = () => client;
        // Records each heading so the test can prove the preview was asked exactly once; returning
        // 0 answers with the first button.
        w.Form.Ask = (heading, text, buttons) => { asked.Add(heading); return 0; };
        w.Until(() => w.Form.FolderChoiceVisible, "the first-run screen");

        w.Form.ClickHaveClientChoice();
        w.UntilReady();

        Assert.Equal(["High Five client found: 1 file to update (2.0 KB). Continue?"], asked);
        Assert.Equal(client, w.Engine.InstallPath);
        Assert.Equal(w.Release.Base["maps/b.unr"], File.ReadAllBytes(Path.Combine(client, "maps/b.unr")));
    });

    [Fact]
    public void ChangeFolder_ShowsTheChoice_AndBackReturnsToTheGame() => Window.Run(w =>
    {
        w.Wait(w.Release.InstalledAsync());
        w.Open();
        w.UntilReady();
        Assert.Equal("Change folder…", w.Form.ChangeFolderText);

        w.Form.ClickChangeFolder();
        Assert.True(w.Form.FolderChoiceVisible);
        Assert.Equal("Back", w.Form.ChangeFolderText);
        // While the choice is shown the engine holds no folder, but the saved one is untouched.
        Assert.Null(w.Engine.InstallPath);
        Assert.StartsWith("Game folder:  choose a new one (now: ", w.Form.GameFolderText);
        // Quitting here keeps the game: a restart reads the saved folder back.
        Assert.Equal(w.Release.Install, w.Release.NewEngine().InstallPath);

        // The same button now reads "Back" and returns to the saved folder without re-downloading.
        w.Form.ClickChangeFolder();
        w.UntilReady();
        Assert.Equal(w.Release.Install, w.Engine.InstallPath);
        Assert.Equal("Change folder…", w.Form.ChangeFolderText);
    });
}
