/*
 * Downloads one file into its part file across as many HTTP attempts as needed, resuming each time
 * from the part's current length. FetchAsync loops, calling AttemptAsync once per pass and
 * counting failures and ignored Range answers. AttemptAsync sends a GET, with Range and If-Range
 * when a part exists, and appends the body to the part. A sidecar ".etag" file keeps the tag of
 * the body the part came from, and Discard removes it together with the part. ThrowForStatus,
 * IsTransient, Classify and DiskError turn HTTP, network and disk failures into retries or typed
 * launcher errors.
 */
using System.Buffers;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;

namespace LanteNo.Launcher.Core;

public sealed partial class Downloader
{
    /// <summary>
    /// Thrown only by AttemptAsync and caught only by FetchAsync, where it uses the RangeRetries
    /// budget instead of the failure count.
    /// </summary>
    private sealed class RangeIgnoredException : Exception
    {
        public RangeIgnoredException() : base("Server answered a Range request with the full body.") { }
    }

    /// <summary>
    /// A failure that another attempt might fix: either the server's side (5xx, 408, 429)
    /// or a broken or unexpected answer.
    /// </summary>
    private sealed class TransientException : Exception
    {
        /// <summary>
        /// ServerSide makes Classify report a final failure as ServerDown/Server instead of
        /// DownloadInterrupted.
        /// </summary>
        public TransientException(string message, bool serverSide = false) : base(message) { ServerSide = serverSide; }
        public bool ServerSide { get; }
    }

    // --- One attempt ------------------------------------------------------------------

    private async Task FetchAsync(DownloadRequest r, IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        var failures = 0;          // attempts that made no forward progress
        var rangeIgnored = 0;      // full 200s received while resuming, per the RangeRetries budget
        long rangeOffset = -1;     // the offset rangeIgnored belongs to

        Exception? last = null;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var have = PartLength(r);
            // A part longer than the expected size cannot be a prefix of the file, so it is
            // dropped and the download starts from zero.
            if (have > r.Size)
            {
                Discard(r);
                have = 0;
            }
            // PartLength reports 0 for a missing file, so a zero-byte file only counts as complete
            // once its part file exists.
            if (have == r.Size && (have > 0 || File.Exists(r.PartPath))) return;
            if (failures >= MaxAttempts) throw Classify(last!, r.Url);
            if (failures > 0) await Task.Delay(Backoff(failures), ct);
            // The ignored-Range budget is kept per offset: any change in part length starts it
            // again from zero.
            if (have != rangeOffset) { rangeOffset = have; rangeIgnored = 0; }

            try
            {
                // A whole-file answer is only believed when we asked for the whole file,
                // when the object changed, or once the range budget is spent.
                await AttemptAsync(r, have, allowRestart: rangeIgnored >= RangeRetries, progress, ct);
            }
            catch (RangeIgnoredException)
            {
                rangeIgnored++;
                _log.Warn($"Server ignored Range for {r.Url} at {have}/{r.Size}; asking again ({rangeIgnored}/{RangeRetries}).");
                // With the default Backoff, the first re-ask waits Backoff(0) = 1 s and the second
                // waits 2 s.
                await Task.Delay(Backoff(rangeIgnored - 1), ct);
            }
            catch (Exception e) when (IsTransient(e, ct))
            {
                last = e;
                // Any progress resets the backoff: a connection that gives up after 2 MiB
                // is slow, not gone.
                var after = PartLength(r);
                // Example with MaxAttempts 5: an attempt that ends at the offset it started from
                // adds one, and five of those in a row throw. An attempt that grew the part sets
                // the count back to 1, so the next pause is Backoff(1) = 2 s.
                failures = after > have ? 1 : failures + 1;
                _log.Warn($"Download of {r.Url} interrupted at {after}/{r.Size}: {Describe(e)}");
            }
        }
    }

    private async Task AttemptAsync(DownloadRequest r, long have, bool allowRestart,
        IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        using var request = NewRequest(r.Url);
        // The stored tag is read only when resuming; a fresh start has nothing to match.
        var storedEtag = have > 0 ? ReadEtag(r) : null;
        if (have > 0)
        {
            request.Headers.Range = new RangeHeaderValue(have, null);
            // If-Range takes only a strong tag; a weak one is dropped rather than faked.
            if (storedEtag != null && EntityTagHeaderValue.TryParse(storedEtag, out var tag) && !tag.IsWeak)
            {
                request.Headers.IfRange = new RangeConditionHeaderValue(tag);
            }
        }

        // This token covers only sending the request and reading the headers. The body is read
        // under per-read tokens further down.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(StallTimeout);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);

        switch (response.StatusCode)
        {
            // A 206 counts only when a range was asked for. A 206 at offset 0 falls to default,
            // where ThrowForStatus accepts it as 2xx and the TransientException follows.
            case HttpStatusCode.PartialContent when have > 0:
                var range = response.Content.Headers.ContentRange;
                // A missing Content-Range also gives range?.From as null, which differs from have,
                // so the part is discarded.
                if (range?.From != have || (range.Length is { } total && total != r.Size))
                {
                    Discard(r);
                    throw new TransientException($"Unexpected Content-Range '{range}' (wanted from {have} of {r.Size}).");
                }
                break;

            case HttpStatusCode.OK:
                // A full 200 while resuming is rejected unless the Range budget is spent or the
                // ETag shows a different object.
                if (have > 0 && !allowRestart && !ObjectChanged(storedEtag, response))
                {
                    throw new RangeIgnoredException();
                }
                if (response.Content.Headers.ContentLength is { } announced && announced != r.Size)
                {
                    throw new DownloadException(ErrorKind.DownloadCorrupt, DownloadError.SizeMismatch,
                        $"{r.Url} is {announced} bytes, expected {r.Size}.", null);
                }
                // Setting have to 0 makes the part open with Create, which truncates the old
                // bytes.
                have = 0;
                break;

            case HttpStatusCode.RequestedRangeNotSatisfiable:
                // With the part removed, the next pass of FetchAsync starts at offset 0 without a
                // Range header.
                Discard(r);
                throw new TransientException("Server rejected the resume offset; starting over.");

            default:
                ThrowForStatus(response, r.Url);
                throw new TransientException($"Unexpected HTTP status {(int)response.StatusCode}.");
        }

        var etag = response.Headers.ETag?.ToString();
        using var body = await response.Content.ReadAsStreamAsync(ct);
        // A 206 resumes at the end of the part; anything that is a whole file starts a new one.
        FileStream? part = null;
        try
        {
            // Append when resuming after a 206, Create otherwise.
            part = new FileStream(r.PartPath, have == 0 ? FileMode.Create : FileMode.Append,
                FileAccess.Write, FileShare.Read, BufferSize, FileOptions.Asynchronous);
            if (have == 0)
            {
                // The tag is rewritten on every fresh start, so later resumes only send If-Range
                // for this body.
                if (etag is null) DeleteQuietly(EtagPath(r)); else File.WriteAllText(EtagPath(r), etag);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A failed tag file write must not leave the part open and locked.
            part?.Dispose();
            throw DiskError(e, r.PartPath);
        }

        using (part)
        {
            var buffer = new byte[BufferSize];
            var written = have;
            progress?.Report(new DownloadProgress(written, r.Size, Verifying: false));
            while (true)
            {
                // Each read gets a new StallTimeout window. A stall cancels only this token, so
                // IsTransient treats it as a retry and the next pass resumes.
                using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
                stall.CancelAfter(StallTimeout);
                var count = await body.ReadAsync(buffer, stall.Token);
                if (count == 0) break;
                // The check runs before the write, so the part never grows past r.Size.
                if (written + count > r.Size)
                {
                    // One file, one length. More than we were told means the server disagrees
                    // with itself about the object, and nothing recorded for it can be trusted.
                    await part.DisposeAsync();
                    Discard(r);
                    throw new DownloadException(ErrorKind.DownloadCorrupt, DownloadError.SizeMismatch,
                        $"{r.Url} sent more than the expected {r.Size} bytes.", null);
                }
                try
                {
                    await part.WriteAsync(buffer.AsMemory(0, count));
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    throw DiskError(e, r.PartPath);
                }
                written += count;
                progress?.Report(new DownloadProgress(written, r.Size, Verifying: false));
                ct.ThrowIfCancellationRequested();
            }
            try
            {
                await part.FlushAsync();
            }
            catch (IOException e)
            {
                throw DiskError(e, r.PartPath);
            }
            // Bytes received so far stay in the part, so FetchAsync resumes from written with its
            // failure count reset to 1.
            if (written < r.Size) throw new TransientException($"Connection closed early at {written}/{r.Size}.");
        }
    }

    /// <summary>
    /// With no stored tag or no response tag this is false, so a 200 is only accepted once the
    /// Range budget is spent.
    /// </summary>
    private static bool ObjectChanged(string? storedEtag, HttpResponseMessage response)
        => storedEtag is not null && response.Headers.ETag is { } now && now.ToString() != storedEtag;

    private static HttpRequestMessage NewRequest(Uri url)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        // Every byte sent and hashed is the same byte on disk -- no transparent decoding.
        request.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("identity"));
        request.Headers.UserAgent.ParseAdd("LanteNoLauncher");
        return request;
    }

    private static void ThrowForStatus(HttpResponseMessage response, Uri url)
    {
        var code = (int)response.StatusCode;
        // Only 2xx passes; the checks below run in order, and anything they do not match,
        // including 1xx and other 4xx, becomes DownloadError.Server.
        if (code is >= 200 and < 300) return;
        if (code is >= 300 and < 400)
            throw new DownloadException(ErrorKind.ServerDown, DownloadError.Redirect,
                $"{url} tried to redirect; redirects are never followed.", null);
        if (code is 404 or 410)
            throw new DownloadException(ErrorKind.ServerDown, DownloadError.NotFound,
                $"{url} was not found on the server.", null);
        if (code is 408 or 429 || code >= 500)
            throw new TransientException($"HTTP {code}", serverSide: true);
        throw new DownloadException(ErrorKind.ServerDown, DownloadError.Server,
            $"{url} answered HTTP {code}.", null);
    }

    private static bool IsTransient(Exception e, CancellationToken ct)
        => e is OperationCanceledException ? !ct.IsCancellationRequested
            : e is TransientException or HttpRequestException || e is IOException;

    private static DownloadException Classify(Exception last, Uri url)
    {
        var detail = $"{url}: {Describe(last)}";
        // Arm order matters: server-side transients first, then network-level
        // HttpRequestExceptions as Offline, then timeouts, then any other HttpRequestException.
        // Transient failures not marked server-side and IOExceptions fall through to
        // DownloadInterrupted.
        return last switch
        {
            TransientException { ServerSide: true } => new(ErrorKind.ServerDown, DownloadError.Server, detail, last),
            HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError
                or HttpRequestError.ConnectionError } => new(ErrorKind.Offline, DownloadError.Network, detail, last),
            HttpRequestException { InnerException: System.Net.Sockets.SocketException } =>
                new(ErrorKind.Offline, DownloadError.Network, detail, last),
            OperationCanceledException => new(ErrorKind.ServerDown, DownloadError.Server,
                $"{url}: timed out", last),
            HttpRequestException => new(ErrorKind.ServerDown, DownloadError.Server, detail, last),
            _ => new(ErrorKind.DownloadInterrupted, DownloadError.Network, detail, last),
        };
    }

    /// <summary>
    /// A full disk is always <see cref="ErrorKind.DiskFull"/>, a file the antivirus blocked or
    /// removed is <see cref="ErrorKind.AntivirusRemovedGame"/>, and anything else is
    /// <see cref="ErrorKind.FolderNotWritable"/>.
    /// </summary>
    internal static LauncherException DiskError(Exception e, string path)
    {
        // The root is used only in the DiskFull message, where TrimEnd turns "C:\" into "C:".
        var drive = Path.GetPathRoot(Path.GetFullPath(path));
        // One pair of HResult values maps to AntivirusRemovedGame and a second pair to DiskFull.
        // Any other value maps to FolderNotWritable.
        return e.HResult is unchecked((int)0x800700E1) or unchecked((int)0x800700E2)
            ? new(ErrorKind.AntivirusRemovedGame, "Antivirus blocked " + path, Path.GetDirectoryName(path), e)
            : e.HResult is unchecked((int)0x80070070) or unchecked((int)0x80070027)
                ? new(ErrorKind.DiskFull, "Disk full writing " + path, "drive " + drive?.TrimEnd('\\'), e)
                : new(ErrorKind.FolderNotWritable, "Cannot write " + path + ": " + e.Message, Path.GetDirectoryName(path), e);
    }

    private static void CreateDirectory(string dir)
    {
        try
        {
            Directory.CreateDirectory(dir);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw DiskError(e, dir);
        }
    }

    private static string Describe(Exception e) => e.GetType().Name + ": " + e.Message;

    // --- Part and object-identity files ------------------------------------------------

    private static string EtagPath(DownloadRequest r) => r.PartPath + ".etag";

    private static long PartLength(DownloadRequest r)
        => File.Exists(r.PartPath) ? new FileInfo(r.PartPath).Length : 0;

    private static string? ReadEtag(DownloadRequest r)
    {
        try
        {
            // An unreadable tag gives null, so the resume goes out without If-Range.
            return File.Exists(EtagPath(r)) ? File.ReadAllText(EtagPath(r)).Trim() : null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// The tag file is always deleted together with the part, so a tag never describes bytes that
    /// are no longer there.
    /// </summary>
    private static void Discard(DownloadRequest r)
    {
        DeleteQuietly(r.PartPath);
        DeleteQuietly(EtagPath(r));
    }

    private static void DeleteQuietly(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Best effort; a leftover here is garbage, not a requirement change.
        }
    }

    /// <summary>Progress for an in-flight hash, reported inline and not throttled.</summary>
    private sealed class InlineProgress : IProgress<long>
    {
        private readonly Action<long> report;
        public InlineProgress(Action<long> report) => this.report = report;
        /// <summary>
        /// Calls the callback directly on the reporting thread, unlike Progress&lt;T&gt;, which
        /// posts to the captured synchronization context.
        /// </summary>
        public void Report(long value) => report(value);
    }
}
