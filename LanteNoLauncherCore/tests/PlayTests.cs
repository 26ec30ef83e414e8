/*
 * Tests starting the installed game and replacing the launcher exe. Process starts go through
 * r.Start, which by default only records the ProcessStartInfo, and a test can swap it for one that
 * throws. The self-update test uses the fixed 1.0.0 version that NewEngine gives every engine to
 * show that a swap that did not take is not repeated.
 */
using System.ComponentModel;

namespace LanteNo.Launcher.Core.Tests;

public class PlayTests
{
    [Fact]
    public async Task Play_StartsTheGameExeInItsFolder_WithoutAskingForElevation()
    {
        using var r = new TestRelease();
        var engine = await r.InstalledAsync();

        engine.Play(elevated: false);

        var start = Assert.Single(r.Started);
        Assert.Equal(Layout.GameExe(r.Install), start.FileName);
        Assert.Equal(Layout.GameDir(r.Install), start.WorkingDirectory);
        Assert.Empty(start.Arguments);
        Assert.False(start.UseShellExecute);
        // The start goes directly to the process and not through the shell, and the RunAsInvoker
        // compatibility layer keeps Windows from asking for elevation.
        Assert.Contains("RunAsInvoker", start.Environment["__COMPAT_LAYER"]);
    }

    [Theory]
    [InlineData(false, 740, ErrorKind.GameNeedsElevation)]
    [InlineData(true, 1223, ErrorKind.ElevationCancelled)]
    public async Task Play_RefusedStarts_BecomeTheirOwnErrors(bool elevated, int win32Error, ErrorKind kind)
    {
        using var r = new TestRelease();
        var engine = await r.InstalledAsync();
        // Each Win32 error code thrown by the start must come out as the ErrorKind paired with it
        // above, and not as a bare Win32Exception.
        r.Start = start => throw new Win32Exception(win32Error);

        var refused = Assert.Throws<LauncherException>(() => engine.Play(elevated));

        Assert.Equal(kind, refused.Kind);
    }

    [Fact]
    public async Task SelfUpdate_SwapsTheExe_GuardsAgainstALoop_CleansUpAndRollsBack()
    {
        using var r = new TestRelease();
        var old = File.ReadAllBytes(r.Exe);
        r.LauncherVersion = "1.1.0";
        r.Launcher = TestRelease.Bytes("launcher 1.1.0", 320);
        // The release now offers 1.1.0 while the engine reports 1.0.0, so the check's next step is
        // SelfUpdate.
        r.Publish();
        var engine = r.NewEngine();

        Assert.Equal(NextStep.SelfUpdate, (await engine.CheckAsync()).Step);
        await engine.SelfUpdateAsync(r.Exe);

        Assert.Equal(r.Launcher, File.ReadAllBytes(r.Exe));
        // The swap did not take (this exe still says 1.0.0): the same launcher is not fetched again.
        var again = r.NewEngine();
        Assert.Equal(NextStep.SelfUpdate, (await again.CheckAsync()).Step);
        // Another fetch of the same launcher is refused with NotConfigured, which stops an endless
        // update loop.
        var loop = await Assert.ThrowsAsync<LauncherException>(() => again.SelfUpdateAsync(r.Exe));
        Assert.Equal(ErrorKind.NotConfigured, loop.Kind);

        // Rollback brings back the exe bytes from before the swap.
        SelfUpdater.Rollback(r.Exe);
        Assert.Equal(old, File.ReadAllBytes(r.Exe));
        File.WriteAllBytes(r.Exe + ".old", old);
        // Cleanup removes the .old copy and leaves the exe in place.
        SelfUpdater.Cleanup(r.Exe);
        Assert.False(File.Exists(r.Exe + ".old"));
        Assert.True(File.Exists(r.Exe));
    }
}
