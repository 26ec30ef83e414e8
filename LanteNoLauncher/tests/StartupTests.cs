using LanteNo.Launcher.Core;

namespace LanteNo.Launcher.Tests;

public class StartupTests
{
    [Fact]
    public void DetailsOption_OpensTheSupportView() => Window.Run(w =>
    {
        string[] args = ["--Details"];
        // The option is matched as written here, "--Details", in this casing.
        w.Open(supportView: Program.WantsSupportView(args));
        w.Until(() => w.Form.FolderChoiceVisible, "the first-run screen");

        Assert.True(w.Form.OpenLogButtonVisible);
        Assert.True(w.Form.DetailsButtonVisible);
        w.Form.ToggleDetails();
        Assert.True(w.Form.DetailsVisible);
        // Other options, such as "--test-files", do not open the support view.
        Assert.False(Program.WantsSupportView(["--test-files"]));
    });

    [Fact]
    public void PlayerBuild_RefusesTestOptions_ALocalTestBuildChecksThem()
    {
        var manifest = Path.GetTempFileName();
        var key = Convert.ToBase64String(new byte[32]);
        string[] args = ["--test-manifest", manifest, "--test-key", key];

        // The test project runs as a player build, so any test option is refused, never ignored.
        Assert.False(LocalTest.Compiled);
        Assert.Null(LocalTest.Parse(args, LocalTest.Compiled, out var refusal));
        Assert.Equal("This launcher does not accept test options. Start it without them.", refusal);
        // With no options at all a player build starts normally and gives no refusal.
        Assert.Null(LocalTest.Parse([], LocalTest.Compiled, out refusal));
        Assert.Null(refusal);

        // A local-test build accepts both options and takes the manifest path as given.
        Assert.Equal(manifest, LocalTest.Parse(args, allowed: true, out refusal)!.ManifestFile);
        // A key that does not read as a public key gets its own refusal message.
        Assert.Null(LocalTest.Parse(["--test-manifest", manifest, "--test-key", "c2hvcnQ="], allowed: true, out refusal));
        Assert.Equal("--test-key is not a public key.", refusal);
        // A local-test build refuses to start without its test options.
        Assert.Null(LocalTest.Parse([], allowed: true, out refusal));
        Assert.StartsWith("This is a local-test build", refusal);
        File.Delete(manifest);
    }

    [Fact]
    public void ServerUnreachableOnFirstRun_ShowsTheErrorWithRetry() => Window.Run(w =>
    {
        // Every request fails, so first run can reach neither the manifest nor the index.
        w.Release.Fault = _ => throw new HttpRequestException("unreachable", new System.Net.Sockets.SocketException(10061));
        w.Open();
        w.Until(() => w.Form.PrimaryText == "Retry", "the error screen");

        Assert.Equal(UserMessages.For(ErrorKind.Offline), w.Form.StatusText);
        Assert.True(w.Form.OpenLogFolderVisible);
        // Clearing the fault before Retry shows the error screen is not a dead end.
        w.Release.Fault = null;
        w.Form.ClickPrimary();
        w.Until(() => w.Form.FolderChoiceVisible, "the first-run screen");
    });
}
