using System.Net;

namespace LanteNo.Launcher.Core.Tests;

public class DownloaderTests
{
    private static (Downloader, DownloadRequest) Fetch(TestRelease r, byte[] body)
    {
        r.Served["/files/x"] = body;
        // The part file sits beside the other test files, and the request carries the size and
        // hash of the served body.
        var request = new DownloadRequest(new Uri(TestRelease.Url("/files/x")), Path.Combine(r.Root, "x.part"), body.Length, Hashing.Sha256(body));
        return (new Downloader(new HttpClient(r, disposeHandler: false), TestRelease.Urls) { Backoff = _ => TimeSpan.Zero }, request);
    }

    [Fact]
    public async Task ResumesAPartFileWithRange()
    {
        using var r = new TestRelease();
        var body = TestRelease.Bytes("object", 10000);
        var (downloader, request) = Fetch(r, body);
        // The first 4000 bytes are already on disk, so exactly one ranged request fetches the
        // rest.
        File.WriteAllBytes(request.PartPath, body.Take(4000).ToArray());

        await downloader.DownloadAsync(request);

        Assert.Equal(["/files/x from 4000"], r.Requests);
        Assert.Equal(body, File.ReadAllBytes(request.PartPath));
    }

    [Fact]
    public async Task ReasksOnceAfterAHashMismatch_ThenFails()
    {
        using var r = new TestRelease();
        var (downloader, request) = Fetch(r, TestRelease.Bytes("object", 1000));
        // The served bytes no longer match the expected hash, so every attempt fails.
        r.Served["/files/x"] = TestRelease.Bytes("tampered", 1000);

        var corrupt = await Assert.ThrowsAsync<DownloadException>(() => downloader.DownloadAsync(request));

        Assert.Equal(DownloadError.HashMismatch, corrupt.Reason);
        // One retry after the first mismatch, then failure, and the bad part file is deleted.
        Assert.Equal(["/files/x", "/files/x"], r.Requests);
        Assert.False(File.Exists(request.PartPath));
    }

    [Fact]
    public async Task RefusesARedirect()
    {
        using var r = new TestRelease();
        var (downloader, request) = Fetch(r, TestRelease.Bytes("object", 1000));
        // The redirect points to another host; it is refused rather than followed.
        r.Fault = _ => new HttpResponseMessage(HttpStatusCode.Found) { Headers = { Location = new Uri("https://elsewhere.test/x") } };

        var redirect = await Assert.ThrowsAsync<DownloadException>(() => downloader.DownloadAsync(request));

        Assert.Equal(DownloadError.Redirect, redirect.Reason);
        // A single request proves the redirect was never followed.
        Assert.Single(r.Requests);
    }

    [Theory]
    [InlineData(unchecked((int)0x80070070), ErrorKind.DiskFull)]
    [InlineData(unchecked((int)0x800700E1), ErrorKind.AntivirusRemovedGame)]
    [InlineData(13, ErrorKind.FolderNotWritable)]
    public void DiskErrors_AreSortedByTheirWindowsCode(int hresult, ErrorKind kind)
    {
        var error = Downloader.DiskError(new IOException("write failed", hresult), "/games/LanteNo/maps/a.unr");

        Assert.Equal(kind, error.Kind);
        // The player's message never shows the exception type.
        Assert.DoesNotContain("IOException", UserMessages.For(error));
    }
}
