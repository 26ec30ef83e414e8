using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace LanteNo.Launcher.Core.Tests;

public class CheckTests
{
    [Fact]
    public async Task FirstRun_AsksForAFolder()
    {
        using var r = new TestRelease();
        var engine = r.NewEngine();

        var status = await engine.CheckAsync();

        Assert.Equal(NextStep.ChooseFolder, status.Step);
        // The install size is known once the check has read the index: the sum of the base file
        // sizes, added as long so large totals cannot overflow.
        Assert.Equal(r.Base.Values.Sum(b => (long)b.Length), engine.InstallSize);
    }

    [Fact]
    public async Task TamperedEnvelope_Rollback_AndMissingKeys_EachFailWithTheirOwnError()
    {
        using var r = new TestRelease();
        var envelope = JsonSerializer.Deserialize<ManifestEnvelope>(r.Served["/manifest.json"], ManifestJson.Options)!;
        // Only the payload changes and the signature is kept, so the check must fail on the
        // signature.
        var payload = Encoding.UTF8.GetString(Convert.FromBase64String(envelope.Payload)).Replace("\"manifestVersion\":1", "\"manifestVersion\":9");
        r.Served["/manifest.json"] = JsonSerializer.SerializeToUtf8Bytes(
            envelope with { Payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)) }, ManifestJson.Options);
        var tampered = await Assert.ThrowsAsync<ManifestException>(() => r.NewEngine().CheckAsync());
        Assert.Equal(ManifestError.BadSignature, tampered.Error);

        r.ManifestVersion = 2;
        r.Publish();
        // Once version 2 is accepted, a fresh engine still remembers it and refuses the older
        // version 1.
        await r.NewEngine().CheckAsync();
        r.ManifestVersion = 1;
        r.Publish();
        var rollback = await Assert.ThrowsAsync<ManifestException>(() => r.NewEngine().CheckAsync());
        Assert.Equal(ManifestError.Rollback, rollback.Error);

        // An empty list of trusted keys is a set-up fault, not a manifest fault.
        var unconfigured = await Assert.ThrowsAsync<LauncherException>(() => r.NewEngine(new TrustConfig(TestRelease.Urls, [])).CheckAsync());
        Assert.Equal(ErrorKind.NotConfigured, unconfigured.Kind);
    }

    [Fact]
    public async Task ServerUnreachable_InstalledGameMayStillPlay_NothingInstalledFails()
    {
        using var r = new TestRelease();
        await r.InstalledAsync();
        r.Fault = _ => throw new HttpRequestException("unreachable", new SocketException((int)SocketError.ConnectionRefused));

        // With the game already installed, an unreachable server still gives Play, with a notice.
        var status = await r.NewEngine().CheckAsync();

        Assert.Equal(NextStep.Play, status.Step);
        Assert.Equal("Could not check for updates. You can still play.", status.Notice);
        Directory.Delete(r.Install, recursive: true);
        // With nothing installed the same failure surfaces as Offline.
        var offline = await Assert.ThrowsAsync<DownloadException>(() => r.NewEngine().CheckAsync());
        Assert.Equal(ErrorKind.Offline, offline.Kind);
    }

    [Fact]
    public async Task RecheckThatCannotLoadTheNewIndex_KeepsNoManifest()
    {
        using var r = new TestRelease();
        var engine = r.NewEngine();
        await engine.CheckAsync();
        r.Base["maps/c.unr"] = TestRelease.Bytes("map C", 100);
        r.ManifestVersion = 2;
        r.Publish();
        // The new manifest names an index the server no longer has.
        r.Served.Remove("/index.json.gz");

        await Assert.ThrowsAsync<DownloadException>(() => engine.CheckAsync());

        // The failed re-check drops the old manifest instead of pairing it with the new version.
        Assert.Null(engine.Manifest);
        Assert.Throws<InvalidOperationException>(() => engine.Items());
    }

    [Fact]
    public async Task CorruptConfig_StartsFromDefaults()
    {
        using var r = new TestRelease();
        Directory.CreateDirectory(r.ConfigDir);
        // Unreadable config is not fatal: the engine starts with no folder, as on first run.
        File.WriteAllText(Path.Combine(r.ConfigDir, "config.json"), "{ not json");

        var engine = r.NewEngine();

        Assert.Null(engine.InstallPath);
        Assert.Equal(NextStep.ChooseFolder, (await engine.CheckAsync()).Step);
    }

    [Fact]
    public async Task LocalManifestSourceAndObjects_InstallWithoutAskingTheServerForThem()
    {
        using var r = new TestRelease();
        var manifest = Path.Combine(r.Root, "manifest.json");
        File.WriteAllBytes(manifest, r.Served["/manifest.json"]);
        var objects = Directory.CreateDirectory(Path.Combine(r.Root, "objects")).FullName;
        foreach (var served in r.Served.Where(s => s.Key.StartsWith("/files/")))
            File.WriteAllBytes(Path.Combine(objects, served.Key.Substring("/files/".Length)), served.Value);
        EngineOptions Options(string file) => new()
        {
            Trust = r.Trust, LauncherVersion = new Version(1, 0, 0), ConfigDir = r.ConfigDir,
            Http = new HttpClient(r, disposeHandler: false), Backoff = _ => TimeSpan.Zero, RunningExe = r.Exe,
            ManifestSource = ct => File.ReadAllBytesAsync(file, ct), LocalObjectDir = objects,
        };
        var engine = new Engine(Options(manifest));

        await engine.CheckAsync();
        engine.SetInstallFolder(r.Install);
        await engine.InstallOrUpdateAsync();

        Assert.Equal(r.Base["maps/a.unr"], r.Installed("maps/a.unr"));
        // The manifest and the file objects come from local sources; only the index is fetched.
        Assert.Equal(["/index.json.gz"], r.Requests);
        // A local manifest file that is missing counts as a set-up fault.
        var missing = await Assert.ThrowsAsync<LauncherException>(() => new Engine(Options(manifest + ".gone")).CheckAsync());
        Assert.Equal(ErrorKind.NotConfigured, missing.Kind);
    }
}
