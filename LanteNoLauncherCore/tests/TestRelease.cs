using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace LanteNo.Launcher.Core.Tests;

/// <summary>
/// A signed release served from memory under https://cdn.lanteno.test/, laid out as the real
/// host lays it out: the manifest, the gzip'd base index, the objects under files/, patch files
/// and the launcher. <see cref="Publish"/> signs a manifest of what the fields hold; as a
/// handler it answers GETs (honouring Range) and records them. Each release has its own
/// temporary folder, and <see cref="NewEngine"/> builds an engine the way Program.cs does.
/// </summary>
internal sealed class TestRelease : HttpMessageHandler
{
    public const string Host = "cdn.lanteno.test";
    public static readonly UrlPolicy Urls = UrlPolicy.Production(Host);

    public readonly byte[] PrivateKey;
    public readonly byte[] PublicKey;
    public readonly string Root = Path.Combine(Path.GetTempPath(), "lanteno-" + Guid.NewGuid().ToString("N"));

    /// <summary>The base client, path → bytes; the paths in <see cref="Gzipped"/> are gzip objects.</summary>
    public Dictionary<string, byte[]> Base = new()
    {
        ["system/L2.exe"] = Bytes("MZ game", 700),
        ["system/l2.ini"] = Bytes("[ini]", 40),
        ["system/interface.u"] = Bytes("classic", 900),
        ["maps/a.unr"] = Bytes("map A", 3000),
        ["maps/b.unr"] = Bytes("map B", 2000),
        ["textures/t.utx"] = Bytes("texture", 5000),
        ["textures/copy.utx"] = Bytes("texture", 5000),
    };
    public HashSet<string> Gzipped = ["maps/a.unr", "textures/t.utx", "textures/copy.utx"];
    public List<FileEntry> Patch = [];
    public SyncRules Rules = new() { KeepIfPresent = ["system/l2.ini"], DeleteExtras = ["maps/"], QuarantineUnknown = ["system/*.dll"] };
    public List<VariantGroup>? Variants;
    public long ManifestVersion = 1;
    public string LauncherVersion = "1.0.0";
    public byte[] Launcher = Bytes("launcher 1.0.0", 300);

    /// <summary>URL path → body.</summary>
    public readonly Dictionary<string, byte[]> Served = [];
    /// <summary>Every GET, as "path" or "path from N" for a Range request.</summary>
    public readonly List<string> Requests = [];
    /// <summary>Answers (or throws) in the release's place when it returns non-null.</summary>
    public Func<HttpRequestMessage, HttpResponseMessage?>? Fault;

    // What the engine sees of this machine.
    public long FreeSpace = 1L << 40;
    public bool DriveReady = true;
    public bool GameRunning;
    public readonly List<ProcessStartInfo> Started = [];
    public Func<ProcessStartInfo, Process?> Start;

    public TestRelease()
    {
        (PrivateKey, PublicKey) = ManifestSigner.GenerateKeyPair();
        Start = start => { Started.Add(start); return null; };
        Directory.CreateDirectory(Path.GetDirectoryName(Exe)!);
        File.WriteAllBytes(Exe, Launcher);
        Publish();
    }

    public string ConfigDir => Path.Combine(Root, "config");
    public string Exe => Path.Combine(Root, "launcher", "LanteNoLauncher.exe");
    public string Install => Path.Combine(Root, "games", "LanteNo");
    public TrustConfig Trust => new(Urls, [PublicKey]);

    public static byte[] Bytes(string text, int size) =>
        [.. Enumerable.Range(0, size).Select(i => (byte)text[i % text.Length])];

    public static string Url(string path) => "https://" + Host + path;

    /// <summary>Signs and serves a manifest of the fields (edited first, for the manifest tests).</summary>
    public byte[] Publish(Func<Manifest, Manifest>? edit = null)
    {
        var entries = new List<IndexEntry>();
        foreach (var file in Base)
        {
            var gzip = Gzipped.Contains(file.Key);
            var packed = gzip ? Gzip(file.Value) : file.Value;
            var obj = Hashing.Sha256(packed);
            Served["/files/" + obj] = packed;
            entries.Add(new IndexEntry
            {
                Path = file.Key, Size = file.Value.Length, Sha256 = Hashing.Sha256(file.Value),
                Object = obj, Packed = packed.Length, Enc = gzip ? "gzip" : "none",
            });
        }
        var index = Served["/index.json.gz"] = Gzip(JsonSerializer.SerializeToUtf8Bytes(new BaseIndex { Files = entries }, ManifestJson.Options));
        Served["/launcher.exe"] = Launcher;
        var manifest = new Manifest
        {
            Schema = 2,
            ManifestVersion = ManifestVersion,
            Launcher = new() { Version = LauncherVersion, Url = Url("/launcher.exe"), Size = Launcher.Length, Sha256 = Hashing.Sha256(Launcher) },
            Base = new()
            {
                SourceSha256 = Hashing.Sha256(Encoding.UTF8.GetBytes("High Five")),
                Index = new() { Url = Url("/index.json.gz"), Size = index.Length, Sha256 = Hashing.Sha256(index) },
                FileCount = entries.Count,
                TotalSize = Base.Values.Sum(b => (long)b.Length),
            },
            Files = Patch,
            Rules = Rules,
            Variants = Variants,
        };
        return Served["/manifest.json"] = ManifestSigner.BuildEnvelope(edit == null ? manifest : edit(manifest), PrivateKey);
    }

    /// <summary>A file of the patch or of a setting, served raw at its own URL.</summary>
    public FileEntry Entry(string path, byte[] bytes)
    {
        var sha = Hashing.Sha256(bytes);
        Served["/patch/" + sha] = bytes;
        return new FileEntry { Path = path, Size = bytes.Length, Sha256 = sha, Url = Url("/patch/" + sha) };
    }

    public static byte[] Gzip(byte[] data)
    {
        using var memory = new MemoryStream();
        using (var gzip = new GZipStream(memory, CompressionLevel.Optimal))
            gzip.Write(data, 0, data.Length);
        return memory.ToArray();
    }

    public Engine NewEngine(TrustConfig? trust = null, ILog? log = null) => new(new EngineOptions
    {
        Trust = trust ?? Trust,
        LauncherVersion = new Version(1, 0, 0),
        ConfigDir = ConfigDir,
        Http = new HttpClient(this, disposeHandler: false),
        Log = log ?? NullLog.Instance,
        Backoff = _ => TimeSpan.Zero,
        RunningExe = Exe,
        FreeSpace = _ => FreeSpace,
        SuggestFolder = _ => Path.Combine(Root, "suggested", "LanteNo"),
        DriveReady = _ => DriveReady,
        StartProcess = start => Start(start),
        IsGameRunning = _ => GameRunning,
    });

    /// <summary>A finished install of the current release in <see cref="Install"/>, made by the
    /// launcher at <see cref="Exe"/>.</summary>
    public async Task<Engine> InstalledAsync()
    {
        var engine = NewEngine();
        engine.DecideFolder(Exe, out _, out _);
        await engine.CheckAsync();
        engine.SetInstallFolder(Install);
        await engine.InstallOrUpdateAsync();
        return engine;
    }

    /// <summary>Writes the base client into a folder, as a player's copy of it.</summary>
    public string CopyClient(string folder)
    {
        foreach (var file in Base)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file.Key))!);
            File.WriteAllBytes(Path.Combine(folder, file.Key), file.Value);
        }
        return folder;
    }

    public byte[] Installed(string path) => File.ReadAllBytes(Path.Combine(Install, path));

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var path = request.RequestUri!.AbsolutePath;
        var from = request.Headers.Range?.Ranges.First().From;
        lock (Requests) Requests.Add(path + (from == null ? "" : " from " + from));
        var response = Fault?.Invoke(request);
        if (response == null && Served.TryGetValue(path, out var body))
        {
            response = new HttpResponseMessage(from == null ? HttpStatusCode.OK : HttpStatusCode.PartialContent)
            {
                Content = new ByteArrayContent(body, (int)(from ?? 0), body.Length - (int)(from ?? 0)),
            };
            if (from != null)
                response.Content.Headers.ContentRange = new ContentRangeHeaderValue(from.Value, body.Length - 1, body.Length);
            response.Headers.ETag = new EntityTagHeaderValue("\"" + Hashing.Sha256(body).Substring(0, 16) + "\"");
        }
        return Task.FromResult(response ?? new HttpResponseMessage(HttpStatusCode.NotFound));
    }

    protected override void Dispose(bool disposing)
    {
        try { Directory.Delete(Root, recursive: true); }
        catch (IOException) { }
        base.Dispose(disposing);
    }
}
