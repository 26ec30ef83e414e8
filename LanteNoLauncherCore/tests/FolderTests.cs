/*
 * Tests how the engine picks its install folder. DecideFolder sorts the running exe's situation
 * into a FolderSource and may return a problem or a FolderQuestion, and later calls such as
 * CheckAsync, FirstRunTarget, AnswerFolderQuestion and SetInstallFolder act on that result. Each
 * test builds a TestRelease, whose temporary root, free-space figure and drive state are what the
 * engine sees. A second engine made from the same release reads the config folder that the first
 * engine wrote, which shows what was saved.
 */
namespace LanteNo.Launcher.Core.Tests;

public class FolderTests
{
    [Fact]
    public async Task FirstRun_OffersTheLaunchersOwnEmptyFolder_OrAGameFolderInsideIt()
    {
        using var r = new TestRelease();
        var engine = r.NewEngine();
        var exeDir = Path.GetDirectoryName(r.Exe)!;

        // With an empty config folder nothing is saved yet, so the source is FirstRun and no
        // question comes back.
        Assert.Equal(FolderSource.FirstRun, engine.DecideFolder(r.Exe, out _, out var question));
        Assert.Null(question);
        await engine.CheckAsync();
        // The launcher's folder holds only its own exe, which counts as empty, so the target is
        // that folder itself and not the SuggestFolder path.
        Assert.Equal(exeDir, engine.FirstRunTarget().Path);

        // Once any other file sits beside the exe, the target moves to a LanteNo subfolder, so the
        // player's files are never mixed with the game.
        File.WriteAllText(Path.Combine(exeDir, "notes.txt"), "the player's");
        Assert.Equal(Path.Combine(exeDir, "LanteNo"), engine.FirstRunTarget().Path);
    }

    [Theory]
    [InlineData(FolderAnswer.UseSaved)]
    [InlineData(FolderAnswer.InstallHere)]
    [InlineData(FolderAnswer.ChooseAnother)]
    public void MovedLauncher_AsksWhichFolder_AndFollowsTheAnswer(FolderAnswer answer)
    {
        using var r = new TestRelease();
        var first = r.NewEngine();
        first.DecideFolder(r.Exe, out _, out _);
        first.SetInstallFolder(r.Install);
        // Only a path is made here, and no exe is written; the saved folder no longer matches it.
        var moved = Path.Combine(r.Root, "moved", "LanteNoLauncher.exe");
        var engine = r.NewEngine();

        Assert.Equal(FolderSource.NeedsAnswer, engine.DecideFolder(moved, out _, out var question));
        // The question pairs the saved folder with a LanteNo folder next to the moved exe, and
        // that folder is what InstallHere uses.
        Assert.Equal(new FolderQuestion(r.Install, Path.Combine(r.Root, "moved", "LanteNo")), question);
        // A null result means no problem, for each of the three answers.
        Assert.Null(engine.AnswerFolderQuestion(question!, answer));

        var expected = answer switch
        {
            FolderAnswer.UseSaved => r.Install,
            FolderAnswer.InstallHere => question!.NewFolderHere,
            _ => null,
        };
        Assert.Equal(expected, engine.InstallPath);
        // A fresh engine reads the same folder, which shows the answer was saved and not only held
        // in memory.
        Assert.Equal(expected, r.NewEngine().InstallPath);
    }

    [Fact]
    public void LauncherInsideAClient_IsCheckedFirst_UnlessThisLauncherFinishedIt()
    {
        using var r = new TestRelease();
        var client = r.CopyClient(Path.Combine(r.Root, "Lineage II"));
        var exe = Path.Combine(client, "system", "LanteNoLauncher.exe");
        var engine = r.NewEngine();

        // A launcher in the client's system folder, where no install state exists yet, only
        // proposes that client: it is held as PendingOwnFolder and InstallPath stays null.
        Assert.Equal(FolderSource.OwnFolderNew, engine.DecideFolder(exe, out var problem, out _));
        Assert.Null(problem);
        Assert.Equal(client, engine.PendingOwnFolder);
        Assert.Null(engine.InstallPath);

        // A Ready state file in the client, as left after this launcher finished an install, makes
        // DecideFolder adopt the client at once.
        JsonStore.Save(Layout.StateFile(client), new InstallState { Stage = InstallStage.Ready });
        Assert.Equal(FolderSource.OwnFolderKnown, engine.DecideFolder(exe, out _, out _));
        Assert.Equal(client, engine.InstallPath);
    }

    [Fact]
    public async Task SavedFolderOnAMissingDrive_IsKept_AndTheCheckSaysSo()
    {
        using var r = new TestRelease();
        var first = r.NewEngine();
        first.DecideFolder(r.Exe, out _, out _);
        first.SetInstallFolder(r.Install);
        Directory.Delete(r.Install, recursive: true);
        // The folder is gone and the drive is reported not ready, so the saved folder must survive
        // and the check must report DriveMissing.
        r.DriveReady = false;
        var engine = r.NewEngine();

        Assert.Equal(FolderSource.Saved, engine.DecideFolder(r.Exe, out _, out _));
        Assert.Equal(NextStep.DriveMissing, (await engine.CheckAsync()).Step);
        Assert.Equal(r.Install, engine.InstallPath);

        r.DriveReady = true;
        var deleted = r.NewEngine();
        // With the drive ready, a saved folder that is missing is treated as deleted, and
        // DecideFolder falls back to FirstRun.
        Assert.Equal(FolderSource.FirstRun, deleted.DecideFolder(r.Exe, out _, out _));
    }

    [Fact]
    public async Task NewFolders_AreRefusedWhenFullOfOtherFilesProtectedOrShortOfSpace()
    {
        using var r = new TestRelease();
        var engine = r.NewEngine();
        await engine.CheckAsync();
        var other = Path.Combine(r.Root, "photos");
        Directory.CreateDirectory(other);
        File.WriteAllText(Path.Combine(other, "cat.jpg"), "meow");

        // r.Install does not exist yet and space is plentiful, so there is no problem.
        Assert.Null(engine.ValidateNewFolder(r.Install));
        Assert.Contains("not empty", engine.ValidateNewFolder(other));
        // ResolveTarget refuses the same folder, with its own wording.
        Assert.Contains("already has other files", engine.ResolveTarget(other).Problem);
        Assert.Contains("whole drive", engine.ValidateNewFolder(Path.GetPathRoot(r.Root)!));
        Assert.Contains("does not exist", InstallFolderPolicy.RejectExisting(Path.Combine(r.Root, "nowhere")));
        Assert.Throws<LauncherException>(() => engine.SetInstallFolder(other));

        // The base files total 700+40+900+3000+2000+5000+5000 = 16640 bytes, so 1000 bytes free is
        // short.
        r.FreeSpace = 1000;
        Assert.Contains("Not enough free space", engine.ValidateNewFolder(r.Install));
        Assert.Contains("Not enough free space", engine.InstallSpaceShortfall(r.Install));
        // SetInstallFolder still accepts the folder when space is short; the shortfall only stops
        // the install itself, as DiskFull.
        engine.SetInstallFolder(r.Install);
        var full = await Assert.ThrowsAsync<LauncherException>(() => engine.InstallOrUpdateAsync());
        Assert.Equal(ErrorKind.DiskFull, full.Kind);
    }
}
