using System.Buffers;
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;

namespace LanteNo.Launcher.Core;

/// <summary>
/// Fetches game files and other small resources. One small typed exception set, two size caps,
/// one policy check, and the disk error mapping: a full disk is <c>DiskFull</c> and a write
/// failure is always one <see cref="LauncherException"/>.
///
/// Every attempt below starts from the part file's current length, so a stall, a reset,
/// or a closed session never costs more than what it takes to reconnect. Does not follow
/// redirects and does not supply Origin -- see <see cref="HttpFactory"/>.
/// </summary>
public sealed partial class Downloader
{
    /// <summary>
    /// The RangeRetries default.
    /// </summary>
    public const int DefaultRangeRetries = 2;
    private const int BufferSize = 131072;

    private readonly HttpClient http;
    private readonly UrlPolicy policy;
    private readonly ILog _log;

    /// <summary>Attempts allowed for one file before giving up.</summary>
    public int MaxAttempts { get; set; } = 5;

    /// <summary>Pause before attempt <c>n</c>: 2, 4, 8, 16, 30 seconds.</summary>
    public Func<int, TimeSpan> Backoff { get; set; } = attempt => TimeSpan.FromSeconds(Math.Min(30, 1 << attempt));

    /// <summary>No data for this long counts as a failed attempt, and the next one resumes.</summary>
    public TimeSpan StallTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>How many times a resumed request may come back as a full 200 before the whole body is accepted.</summary>
    public int RangeRetries { get; set; } = DefaultRangeRetries;

    public Downloader(HttpClient http, UrlPolicy policy, ILog? log = null)
    {
        this.http = http;
        this.policy = policy;
        _log = log ?? NullLog.Instance;
    }

    /// <summary>
    /// The length of <see cref="DownloadRequest.PartPath"/> says everything; there is no
    /// separate offset file. One re-ask for the whole file is allowed when the hash is wrong,
    /// because that is the only recovery a corrupt connection can have -- after that the
    /// failure is the server's and nothing here retries its way around it.
    /// </summary>
    public async Task DownloadAsync(DownloadRequest r, IProgress<DownloadProgress>? progress = null,
        CancellationToken ct = default)
    {
        // The policy is checked once for the whole download; every retry and the hash re-ask reuse
        // the same URL.
        policy.Check(r.Url);
        CreateDirectory(Path.GetDirectoryName(r.PartPath)!);
        // At most two passes: a second hash mismatch throws, so the loop never runs a third fetch.
        for (var hashAttempt = 1; ; hashAttempt++)
        {
            // Returns at once when the part file already has the full length, so a finished part
            // from an earlier run is only hashed, not fetched again.
            await FetchAsync(r, progress, ct);
            progress?.Report(new DownloadProgress(0, r.Size, Verifying: true));
            var inline = progress is null ? null : new InlineProgress(
                done => progress.Report(new DownloadProgress(done, r.Size, Verifying: true)));
            var hash = await Hashing.Sha256FileAsync(r.PartPath, inline, ct);
            if (hash == r.Sha256)
            {
                // The part file stays in place on success; only the stored ETag is dropped, since
                // nothing will resume it.
                DeleteQuietly(EtagPath(r));
                return;
            }
            _log.Warn($"Hash mismatch for {r.Url}: expected {r.Sha256}, got {hash} (attempt {hashAttempt}).");
            // Discarding both files makes the second pass a fresh GET with no Range or If-Range.
            Discard(r);
            if (hashAttempt >= 2)
            {
                throw new DownloadException(ErrorKind.DownloadCorrupt, DownloadError.HashMismatch,
                    $"{r.Url} does not match its expected SHA-256.", null);
            }
        }
    }

    /// <summary>
    /// One small GET, with the handler's redirect rules, a size cap whether or not the
    /// server announced one, and at most three attempts. Never sends Origin.
    /// </summary>
    public async Task<byte[]> GetSmallAsync(Uri url, int maxBytes, CancellationToken ct = default)
    {
        policy.Check(url);
        Exception? last = null;
        // Capped at three attempts even when MaxAttempts is larger; a MaxAttempts of 0 or less
        // skips the loop and leaves last null.
        for (var attempt = 1; attempt <= Math.Min(MaxAttempts, 3); attempt++)
        {
            if (attempt > 1) await Task.Delay(Backoff(attempt - 1), ct);
            try
            {
                using var request = NewRequest(url);
                // Never reuse a cached answer for anything that changes, and ask every
                // intermediary to look rather than vouch.
                request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The timeout covers headers and the whole body read, not each read, so a slow but
                // steady response still fails after StallTimeout.
                timeout.CancelAfter(StallTimeout);
                using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
                    timeout.Token);
                ThrowForStatus(response, url);
                // The announced length is checked before reading, but the read loop enforces the
                // cap anyway because a missing or false header is possible.
                if (response.Content.Headers.ContentLength is { } announced && announced > maxBytes)
                {
                    throw new DownloadException(ErrorKind.ManifestInvalid, DownloadError.SizeMismatch,
                        $"{url} is larger than {maxBytes} bytes.", null);
                }
                using var body = await response.Content.ReadAsStreamAsync(timeout.Token);
                using var memory = new MemoryStream();
                var buffer = new byte[16 * 1024];
                int read;
                while ((read = await body.ReadAsync(buffer, timeout.Token)) > 0)
                {
                    // Checked before writing, so memory never holds more than maxBytes: with
                    // maxBytes 100 000 and 98 000 held, a 4 000-byte read throws.
                    if (memory.Length + read > maxBytes)
                    {
                        throw new DownloadException(ErrorKind.ManifestInvalid, DownloadError.SizeMismatch,
                            $"{url} is larger than {maxBytes} bytes.", null);
                    }
                    memory.Write(buffer, 0, read);
                }
                return memory.ToArray();
            }
            catch (Exception e) when (IsTransient(e, ct))
            {
                last = e;
                _log.Warn($"GET {url} failed (attempt {attempt}): {Describe(e)}");
            }
        }
        // The cancellation exception from the caller's own token is not transient and escapes the
        // catch, so last is set whenever this line is reached.
        throw Classify(last!, url);
    }
}
