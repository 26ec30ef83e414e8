/*
 * Tests the checks on manifest content. PathSafety gives a path one form and keeps it inside the
 * root, PathPattern validates and matches rule patterns, and ManifestVerifier refuses unsafe
 * entries and rules. Most manifest cases go through the Verify helper at the end of the class: it
 * publishes the release's manifest with one field edited, signs it with the release's key, and
 * verifies it against r.Trust. Refusals come out as a ManifestException, or as a
 * ForbiddenUrlException where a URL is at fault.
 */
namespace LanteNo.Launcher.Core.Tests;

public class RuleTests
{
    [Theory]
    [InlineData("")]
    [InlineData("/etc/passwd")]
    [InlineData("maps/../../x")]
    [InlineData("maps//a.unr")]
    [InlineData("system/con.ini")]
    [InlineData("system/L2.exe.")]
    [InlineData("C:/Windows/x.dll")]
    [InlineData(".launcher/state.json")]
    public void ManifestPaths_ThatCouldEscapeOrMisbehave_AreRefused(string path)
    {
        // Each path is refused: an empty path, an absolute path, a climb above the root, an empty
        // segment, a Windows device name, a trailing dot, a drive letter, and the launcher's own
        // folder.
        Assert.Throws<ManifestException>(() => PathSafety.NormalizeWritable(path, true));
    }

    [Fact]
    public void Paths_HaveOneForm_AndStayInsideTheRoot()
    {
        // Backslashes become forward slashes, so one file has one spelling.
        Assert.Equal("system/L2.ini", PathSafety.NormalizeWritable("system\\L2.ini", true));
        var root = Path.Combine(Path.GetTempPath(), "root");
        Assert.Equal(Path.Combine(root, "maps", "a.unr"), PathSafety.ResolveInside(root, "maps/a.unr"));
        // "../root2" shares the prefix "root" with the root, yet it is still refused as outside
        // it.
        Assert.Throws<ManifestException>(() => PathSafety.ResolveInside(root, "../root2/a"));
        // The launcher-owned check ignores case, so ".Launcher" counts as the launcher's folder.
        Assert.True(PathSafety.IsLauncherOwned(".Launcher/temp/x.part"));
    }

    [Fact]
    public void Patterns_MatchFoldersDeeply_AndFilesByName()
    {
        // A pattern ending in "/" matches anything under that folder at any depth, ignoring case;
        // it does not match the bare folder name.
        Assert.True(PathPattern.Matches("Screenshots/", "screenshots/2024/shot.bmp"));
        Assert.False(PathPattern.Matches("screenshots/", "screenshots"));
        // "*" matches within one segment only, ignores case, and must reach the end of the name.
        Assert.True(PathPattern.Matches("system/*.dll", "SYSTEM/hook.DLL"));
        Assert.False(PathPattern.Matches("system/*.dll", "system/plugins/hook.dll"));
        Assert.False(PathPattern.Matches("system/*.dll", "system/hook.dll.txt"));
        Assert.True(PathPattern.Matches("l2?.ini", "l2a.ini"));
        // A pattern without a folder part has "" as its folder.
        Assert.Equal("", PathPattern.Folder("*.exe"));
        // Each of these is refused: empty, root only, an empty segment, a backslash, a wildcard in
        // a folder, and a climb.
        foreach (var bad in new[] { "", "/", "maps//", "system\\*.dll", "*/x.dll", "../x" })
            Assert.Throws<ManifestException>(() => PathPattern.Validate(bad));
    }

    [Fact]
    public void Manifests_WithUnsafeEntriesOrRules_AreRefused()
    {
        using var r = new TestRelease();
        // This entry's URL points to a host other than the release host.
        var offHost = r.Entry("system/x.u", [1, 2, 3]) with { Url = "https://elsewhere.test/x.u" };
        var gzipWithoutObject = r.Entry("system/x.u", [1, 2, 3]) with { Enc = "gzip" };
        Manifest Rules(SyncRules rules, Manifest m) => m with { Rules = rules };

        Assert.Throws<ForbiddenUrlException>(() => Verify(r, m => m with { Files = [offHost] }));
        Assert.Throws<ManifestException>(() => Verify(r, m => m with { Files = [gzipWithoutObject] }));
        // "a/x" and "A/X" name the same file when case is ignored, so the two entries clash.
        Assert.Throws<ManifestException>(() => Verify(r, m => m with { Files = [r.Entry("a/x", [1]), r.Entry("A/X", [2])] }));
        Assert.Throws<ManifestException>(() => Verify(r, m => Rules(new() { QuarantineUnknown = ["system/"] }, m)));
        // One pattern may not sit in two rule lists.
        Assert.Throws<ManifestException>(() => Verify(r, m => Rules(new() { KeepIfPresent = ["system/*.dll"], QuarantineUnknown = ["system/*.dll"] }, m)));
        // The launcher URL uses http and not https, so it is refused.
        Assert.Throws<ForbiddenUrlException>(() => Verify(r, m => m with { Launcher = m.Launcher with { Url = "http://" + TestRelease.Host + "/l.exe" } }));
    }

    [Fact]
    public async Task NewerSchema_IsOnlyForALauncherUpdate()
    {
        using var r = new TestRelease();
        // Schema 3 is newer than the schema 2 that TestRelease publishes; the manifest still
        // verifies, but only for a self-update.
        var verified = Verify(r, m => m with { Schema = 3 });
        Assert.True(verified.SelfUpdateOnly);

        // Verify left that schema 3 manifest on the server, and it offers launcher 1.0.0, the
        // engine's own version, so the check refuses it as Invalid.
        var refused = await Assert.ThrowsAsync<ManifestException>(() => r.NewEngine().CheckAsync());
        Assert.Equal(ManifestError.Invalid, refused.Error);
        r.LauncherVersion = "2.0.0";
        r.Publish(m => m with { Schema = 3 });
        Assert.Equal(NextStep.SelfUpdate, (await r.NewEngine().CheckAsync()).Step);
    }

    [Fact]
    public async Task BaseIndex_ThatIsNotWhatTheManifestSays_IsRefused()
    {
        using var r = new TestRelease();
        // Bytes that are not gzip are refused; the next index is valid gzip JSON, but it holds a
        // climbing path.
        Assert.Throws<ManifestException>(() => IndexReader.Parse([1, 2, 3]));
        var bad = TestRelease.Gzip("{\"format\":1,\"files\":[{\"path\":\"../x\",\"size\":1}]}"u8.ToArray());
        Assert.Throws<ManifestException>(() => IndexReader.Parse(bad));

        // The index holds 7 entries, not 99, so the check refuses the release.
        r.Publish(m => m with { Base = m.Base with { FileCount = 99 } });
        var count = await Assert.ThrowsAsync<ManifestException>(() => r.NewEngine().CheckAsync());
        Assert.Equal(ManifestError.Invalid, count.Error);
    }

    [Fact]
    public async Task VariantPaths_InAnotherSpelling_NameTheSameFile()
    {
        using var r = new TestRelease();
        VariantGroup Group(VariantOption option) => new()
            { Id = "look", Title = "Look", Default = "a", Options = [new VariantOption { Id = "a", Title = "A" }, option] };
        r.Patch = [r.Entry("maps/b.unr", [1])];
        // "maps\\b.unr" in a variant names the same file as the patch's "maps/b.unr", so the two
        // clash.
        Assert.Throws<ManifestException>(() => Verify(r, m => m with
            { Variants = [Group(new() { Id = "b", Title = "B", Files = [r.Entry("maps\\b.unr", [2])] })] }));

        // An Omit path with a backslash is accepted; the check gets as far as ChooseFolder because
        // no folder is set yet.
        r.Variants = [Group(new() { Id = "b", Title = "B", Omit = ["textures\\copy.utx"] })];
        r.Publish();
        Assert.Equal(NextStep.ChooseFolder, (await r.NewEngine().CheckAsync()).Step);
    }

    private static VerifiedManifest Verify(TestRelease r, Func<Manifest, Manifest> edit) =>
        ManifestVerifier.Verify(r.Publish(edit), r.Trust, 0);
}
