/*
 * Tests that install, update, repair, adoption of a copied client and a change of setting leave
 * the folder matching the release. Each test installs with TestRelease.InstalledAsync or copies a
 * client, changes files on disk or republishes the release, and runs the engine. It then checks
 * the files byte for byte, and a fresh engine's check must come back as Play.
 */
namespace LanteNo.Launcher.Core.Tests;

public class SyncTests
{
    [Fact]
    public async Task FirstInstall_PutsEveryFileInPlace_AndTheNextCheckSaysPlay()
    {
        using var r = new TestRelease();

        var engine = await r.InstalledAsync();

        // Every base file is byte-identical to the release.
        foreach (var file in r.Base)
            Assert.Equal(file.Value, r.Installed(file.Key));
        // textures/t.utx and textures/copy.utx share one gzip object: it is fetched once.
        Assert.Single(r.Requests, p => p.StartsWith("/files/" + Hashing.Sha256(TestRelease.Gzip(r.Base["textures/t.utx"]))));
        Assert.True(engine.IsInstalled());
        Assert.Equal(NextStep.Play, (await r.NewEngine().CheckAsync()).Step);
    }

    [Fact]
    public async Task Update_PatchesQuarantinesDeletesAndKeepsThePlayersFile()
    {
        using var r = new TestRelease();
        await r.InstalledAsync();
        var playerIni = TestRelease.Bytes("[my settings]", 60);
        File.WriteAllBytes(Path.Combine(r.Install, "system/l2.ini"), playerIni);
        File.WriteAllText(Path.Combine(r.Install, "system/hook.dll"), "unknown");
        File.WriteAllText(Path.Combine(r.Install, "maps/old.unr"), "extra");
        var patched = TestRelease.Bytes("map B v2", 2100);
        r.Patch = [r.Entry("maps/b.unr", patched)];
        // Only b.unr is patched, and the manifest version rises to 2.
        r.ManifestVersion = 2;
        r.Publish();
        var engine = r.NewEngine();

        Assert.Equal(NextStep.Update, (await engine.CheckAsync()).Step);
        // A file to delete that another program holds stops the run before anything is moved.
        using (new FileStream(Path.Combine(r.Install, "maps/old.unr"), FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.Equal(ErrorKind.GameRunning, (await Assert.ThrowsAsync<LauncherException>(() => engine.InstallOrUpdateAsync())).Kind);
        // The lock made the update fail as GameRunning, and hook.dll is still in place, so nothing
        // was quarantined before the failure.
        Assert.True(File.Exists(Path.Combine(r.Install, "system/hook.dll")));
        // With the lock released, the same engine completes the update.
        await engine.InstallOrUpdateAsync();

        Assert.Equal(patched, r.Installed("maps/b.unr"));
        Assert.False(File.Exists(Path.Combine(r.Install, "system/hook.dll")));
        // hook.dll is moved into the quarantine folder, somewhere below it, and not deleted.
        Assert.Single(Directory.GetFiles(Layout.QuarantineDir(r.Install), "hook.dll", SearchOption.AllDirectories));
        Assert.False(File.Exists(Path.Combine(r.Install, "maps/old.unr")));
        // l2.ini differs from the base, but it is kept because the file exists.
        Assert.Equal(playerIni, r.Installed("system/l2.ini"));
        Assert.Equal(NextStep.Play, (await r.NewEngine().CheckAsync()).Step);
    }

    [Fact]
    public async Task Repair_RefetchesAFileCorruptedWithTheSameSizeAndTime()
    {
        using var r = new TestRelease();
        await r.InstalledAsync();
        var file = Path.Combine(r.Install, "maps/b.unr");
        var written = File.GetLastWriteTimeUtc(file);
        var corrupt = r.Installed("maps/b.unr");
        // One byte is flipped and the write time is set back, so the size and time match what the
        // engine last hashed.
        corrupt[100] ^= 0xFF;
        File.WriteAllBytes(file, corrupt);
        File.SetLastWriteTimeUtc(file, written);
        var engine = r.NewEngine();
        // The quick check trusts the hash it took of that size and time.
        Assert.Equal(NextStep.Play, (await engine.CheckAsync()).Step);

        // Repair is expected to find the damaged file that the quick check passed, and to fetch it
        // again.
        await engine.RepairAsync();

        Assert.Equal(r.Base["maps/b.unr"], r.Installed("maps/b.unr"));
    }

    [Fact]
    public async Task ExistingHighFiveClient_IsPreviewedAdoptedAndCompleted()
    {
        using var r = new TestRelease();
        var client = r.CopyClient(Path.Combine(r.Root, "Lineage II"));
        var changed = TestRelease.Bytes("other map", 2000);
        // The copy differs from the release in one file only.
        File.WriteAllBytes(Path.Combine(client, "maps/b.unr"), changed);
        var engine = r.NewEngine();
        await engine.CheckAsync();

        // The copied base is recognised as a High Five client.
        Assert.Equal(ClientKind.HighFive, engine.DetectClient(client).Kind);
        var preview = await engine.PreviewExistingAsync(client);
        Assert.Equal(["maps/b.unr"], preview.Plan.ToFetch.Select(f => f.Path));
        // The preview lists only the changed map to fetch and leaves the file on disk as it was.
        Assert.Equal(changed, File.ReadAllBytes(Path.Combine(client, "maps/b.unr")));
        // Adopting returns null on success and sets the client as the install folder in place; the
        // next install then fetches the one differing file.
        Assert.Null(engine.AdoptExisting(preview));
        Assert.Equal(client, engine.InstallPath);
        await engine.InstallOrUpdateAsync();

        Assert.Equal(r.Base["maps/b.unr"], File.ReadAllBytes(Path.Combine(client, "maps/b.unr")));
        Assert.True(engine.IsInstalled());
    }

    [Fact]
    public async Task Setting_ChangesWhatIsInstalled_AndIsRefusedWhileTheGameRuns()
    {
        using var r = new TestRelease();
        var modern = TestRelease.Bytes("modern", 1200);
        r.Variants =
        [
            new VariantGroup
            {
                Id = "interface", Title = "Interface", Default = "classic",
                Options =
                [
                    new VariantOption { Id = "classic", Title = "Classic" },
                    new VariantOption { Id = "modern", Title = "Modern", Files = [r.Entry("system/interface.u", modern)], Omit = ["textures/copy.utx"] },
                ],
            },
        ];
        r.Publish();
        var engine = await r.InstalledAsync();

        // Choosing a different option returns true.
        Assert.True(engine.SetVariant("interface", "modern"));
        var plan = await engine.PlanAsync(false);
        Assert.Equal(["system/interface.u"], plan.ToFetch.Select(f => f.Path));
        // The plan fetches only the setting's file and removes only the omitted one; every other
        // file already matches.
        Assert.Equal(["textures/copy.utx"], plan.ToRemove.Select(f => f.Path));
        await engine.ApplyAsync(plan);
        Assert.Equal(modern, r.Installed("system/interface.u"));
        Assert.False(File.Exists(Path.Combine(r.Install, "textures/copy.utx")));

        r.GameRunning = true;
        // While the game runs, SetVariant throws GameRunning and the selection stays modern.
        var refused = Assert.Throws<LauncherException>(() => engine.SetVariant("interface", "classic"));
        Assert.Equal(ErrorKind.GameRunning, refused.Kind);
        Assert.Equal("modern", engine.Choices.Single().Selected.Id);
    }
}
