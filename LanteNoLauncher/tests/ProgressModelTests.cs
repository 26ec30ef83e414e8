using LanteNo.Launcher.Core;

namespace LanteNo.Launcher.Tests;

public class ProgressModelTests
{
    [Fact]
    public void Download_ShowsItsShareSpeedAndWhatIsLeft()
    {
        // With a capacity of 10, the details list plays no part in this test.
        var model = new ProgressModel(10);

        // Two samples one second apart give the speed: 1 MB moved in 1 s is 1.0 MB/s.
        model.Update(new EngineProgress(Phase.DownloadingFiles, 0, 4 << 20, 0, 4, "maps/a.unr"), TimeSpan.Zero);
        model.Update(new EngineProgress(Phase.DownloadingFiles, 1 << 20, 4 << 20, 1, 4, "maps/a.unr"), TimeSpan.FromSeconds(1));

        // The share is by bytes: 1 MB of 4 MB is 0.25, whatever the file count.
        Assert.Equal(0.25, model.Fraction);
        Assert.Equal("Downloading... 25%", model.SimpleLine);
        Assert.Equal("DownloadingFiles: 1 of 4 files 25%  maps/a.unr", model.PhaseLine);
        // At 1.0 MB/s the remaining 3 MB needs about 3 s, which reads "less than a minute left".
        Assert.Equal("1.0 MB of 4.0 MB  ·  1.0 MB/s  ·  less than a minute left", model.TotalsLine);
    }

    [Fact]
    public void Check_WithoutAByteTotal_ShowsNoShare_AndANewOperationStartsEmpty()
    {
        var model = new ProgressModel(2);

        // A byte total of 0 gives no share: the fraction stays 0, the line carries no percentage
        // and the totals line is empty.
        model.Update(new EngineProgress(Phase.CheckingFiles, 0, 0, 300, 900), TimeSpan.Zero);
        Assert.Equal(0, model.Fraction);
        Assert.Equal("Checking the game files...", model.SimpleLine);
        Assert.Equal("", model.TotalsLine);
        // Bytes, not files, set the share: 899 of 900 files but 3 KB of 4 KB shows 75%.
        model.Update(new EngineProgress(Phase.CheckingFiles, 3 << 10, 4 << 10, 899, 900), TimeSpan.FromSeconds(1));
        Assert.Equal("Checking the game files... 75%", model.SimpleLine);

        // After Reset nothing from the previous operation remains visible.
        model.Reset();
        Assert.Equal(0, model.Fraction);
        Assert.Equal("", model.SimpleLine);
        model.SetReady();
        Assert.Equal(1, model.Fraction);
    }

    [Fact]
    public void Details_KeepTheLatestFiles_AndLongPathsKeepBothEnds()
    {
        var model = new ProgressModel(2);
        // Capacity 2 with three files added: only the two newest are kept.
        foreach (var path in new[] { "a.unr", "b.unr", "c.unr" })
            model.Add(new FileActivity(FileAction.Downloaded, "maps/" + path, 2048), new DateTime(2026, 1, 1, 12, 0, 0));

        // The version counts every Add, including the entry that has already dropped out.
        Assert.Equal(3, model.DetailsVersion);
        Assert.Equal(["12:00:00  Downloaded       maps/b.unr  (2.0 KB)", "12:00:00  Downloaded       maps/c.unr  (2.0 KB)"], model.Details);
        // The 24-character path becomes 17: 8 characters from the front, the ellipsis, and 8 from
        // the end.
        Assert.Equal("C:\\Games…2\\system", ProgressModel.ShortenMiddle("C:\\Games\\Lineage2\\system", 17));
        Assert.Equal(17, ProgressModel.ShortenMiddle("C:\\Games\\Lineage2\\system", 17).Length);
    }
}
