// STAND-IN for the LanteNo release server (the launcher's download host), which cannot be had
// here. `publish` lays a release folder out the way the launcher reads it, signed with the
// stand-in's own Ed25519 key; `serve` serves that site as static files over HTTPS on port 443,
// with a certificate from the stand-in's own CA. Only for running the launcher on this machine
// (README, "Start"); the real server is not this.
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using LanteNo.Launcher.Core;
using Microsoft.Extensions.FileProviders;

switch (args)
{
    case ["key", var state]:
        Console.WriteLine(Convert.ToBase64String(ManifestSigner.PublicKeyOf(SigningKey(state))));
        return 0;
    case ["publish", var release, var site, var state, var host, var launcher]:
        Publish(release, site, state, host, launcher);
        return 0;
    case ["serve", var site, var state, var host]:
        Serve(site, state, host);
        return 0;
    default:
        Console.Error.WriteLine("""
            ReleaseServer key <state folder>
                the public key manifests are signed with (base64; the key pair is made on first use)
            ReleaseServer publish <release folder> <site folder> <state folder> <host> <LanteNoLauncher.exe>
                base/ (the base client), patch/ (files laid over it), rules.json, and variants.json
                with variants/<group>/<option>/ files, become manifest.json and files/<object>
            ReleaseServer serve <site folder> <state folder> <host>
                HTTPS on port 443 for host; the CA for the trust store is <state folder>/ca.crt
            """);
        return 2;
}

static byte[] SigningKey(string state)
{
    var file = Path.Combine(state, "signing.key");
    if (!File.Exists(file))
    {
        Directory.CreateDirectory(state);
        File.WriteAllText(file, Convert.ToBase64String(ManifestSigner.GenerateKeyPair().PrivateKey));
    }
    return Convert.FromBase64String(File.ReadAllText(file).Trim());
}

static void Publish(string release, string site, string state, string host, string launcherExe)
{
    var objects = Directory.CreateDirectory(Path.Combine(site, "files")).FullName;
    string Url(string name) => $"https://{host}/files/{name}";

    // Every blob is served as files/<SHA-256 of the bytes served>, gzip'd where that shrinks it.
    (string Name, long Packed, bool Gzip) Store(byte[] bytes, bool mayGzip)
    {
        var packed = mayGzip ? Gzip(bytes) : bytes;
        var gzip = packed.Length < bytes.Length;
        var served = gzip ? packed : bytes;
        var name = Hashing.Sha256(served);
        File.WriteAllBytes(Path.Combine(objects, name), served);
        return (name, served.Length, gzip);
    }

    // Each file of a folder, stored, with what the manifest and the index say of it.
    IEnumerable<(string Path, long Size, string Sha256, string Name, long Packed, bool Gzip)> Stored(string folder) =>
        Files(folder).Select(file =>
        {
            var bytes = File.ReadAllBytes(file.Full);
            var (name, packed, gzip) = Store(bytes, mayGzip: true);
            return (file.Path, (long)bytes.Length, Hashing.Sha256(bytes), name, packed, gzip);
        });

    List<FileEntry> Entries(string folder) =>
    [
        .. Stored(folder).Select(f => new FileEntry
        {
            Path = f.Path, Size = f.Size, Sha256 = f.Sha256, Url = Url(f.Name),
            Enc = f.Gzip ? "gzip" : null, Object = f.Gzip ? f.Name : null, Packed = f.Gzip ? f.Packed : null,
        }),
    ];

    var index = new BaseIndex
    {
        Files =
        [
            .. Stored(Path.Combine(release, "base")).Select(f => new IndexEntry
            {
                Path = f.Path, Size = f.Size, Sha256 = f.Sha256, Object = f.Name, Packed = f.Packed, Enc = f.Gzip ? "gzip" : "none",
            }),
        ],
    };
    var indexJson = JsonSerializer.SerializeToUtf8Bytes(index, ManifestJson.Options);
    var indexGz = Gzip(indexJson);
    var (indexName, _, _) = Store(indexGz, mayGzip: false);

    var variantsFile = Path.Combine(release, "variants.json");
    var variants = File.Exists(variantsFile)
        ? JsonSerializer.Deserialize<List<VariantGroup>>(File.ReadAllBytes(variantsFile), ManifestJson.Options)!
            .Select(g => g with { Options = [.. g.Options.Select(o => o with { Files = Entries(Path.Combine(release, "variants", g.Id, o.Id)) })] })
            .ToList()
        : null;
    var rulesFile = Path.Combine(release, "rules.json");
    var rules = File.Exists(rulesFile)
        ? JsonSerializer.Deserialize<SyncRules>(File.ReadAllBytes(rulesFile), ManifestJson.Options)!
        : new SyncRules();

    // The launcher is fetched as it is, never gzip'd.
    var exe = File.ReadAllBytes(launcherExe);
    var (exeName, _, _) = Store(exe, mayGzip: false);
    var v = AssemblyName.GetAssemblyName(launcherExe).Version!;

    var versionFile = Path.Combine(state, "manifest-version");
    var version = (File.Exists(versionFile) ? long.Parse(File.ReadAllText(versionFile)) : 0) + 1;
    var manifest = new Manifest
    {
        Schema = Manifest.SupportedSchema,
        ManifestVersion = version,
        Created = DateTimeOffset.UtcNow,
        Launcher = new() { Version = $"{v.Major}.{v.Minor}.{Math.Max(v.Build, 0)}", Url = Url(exeName), Size = exe.Length, Sha256 = exeName },
        Base = new()
        {
            SourceSha256 = Hashing.Sha256(indexJson),
            Index = new() { Url = Url(indexName), Size = indexGz.Length, Sha256 = indexName },
            FileCount = index.Files.Count,
            TotalSize = index.Files.Sum(f => f.Size),
        },
        Files = Entries(Path.Combine(release, "patch")),
        Rules = rules,
        Variants = variants,
    };
    File.WriteAllBytes(Path.Combine(site, "manifest.json"), ManifestSigner.BuildEnvelope(manifest, SigningKey(state)));
    File.WriteAllText(versionFile, version.ToString());
    Console.WriteLine($"Published manifest {version} for https://{host}/: {index.Files.Count} base files, " +
        $"{manifest.Files.Count} patch files, {variants?.Count ?? 0} settings groups, launcher {manifest.Launcher.Version}.");
    Console.WriteLine("Public key: " + Convert.ToBase64String(ManifestSigner.PublicKeyOf(SigningKey(state))));
}

static IEnumerable<(string Path, string Full)> Files(string folder) =>
    Directory.Exists(folder)
        ? Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal)
            .Select(full => (Path.GetRelativePath(folder, full).Replace('\\', '/'), full))
        : [];

static byte[] Gzip(byte[] data)
{
    using var memory = new MemoryStream();
    using (var gzip = new GZipStream(memory, CompressionLevel.Optimal))
        gzip.Write(data);
    return memory.ToArray();
}

static void Serve(string site, string state, string host)
{
    using var ca = Authority(state);
    using var key = RSA.Create(2048);
    var request = new CertificateRequest("CN=" + host, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName(host);
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
    request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new("1.3.6.1.5.5.7.3.1")], false)); // server authentication
    request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
    var serial = RandomNumberGenerator.GetBytes(16);
    serial[0] &= 0x7F;
    using var issued = request.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(90), serial);
    var certificate = X509CertificateLoader.LoadPkcs12(issued.CopyWithPrivateKey(key).Export(X509ContentType.Pfx), null);

    var builder = WebApplication.CreateSlimBuilder();
    builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(443, listen => listen.UseHttps(certificate)));
    var app = builder.Build();
    // Static files only: Range, If-Range and ETag come with them, and anything else is a 404.
    app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(Path.GetFullPath(site)), ServeUnknownFileTypes = true });
    Console.WriteLine($"Serving {Path.GetFullPath(site)} as https://{host}/ (CA for the trust store: {Path.Combine(state, "ca.crt")}).");
    app.Run();
}

// The stand-in's own CA, made once and kept in the state folder, so it is trusted only once.
static X509Certificate2 Authority(string state)
{
    var crt = Path.Combine(state, "ca.crt");
    var keyFile = Path.Combine(state, "ca.key");
    if (!File.Exists(crt) || !File.Exists(keyFile))
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=LanteNo release stand-in CA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        using var ca = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
        Directory.CreateDirectory(state);
        File.WriteAllText(keyFile, key.ExportPkcs8PrivateKeyPem());
        File.WriteAllText(crt, ca.ExportCertificatePem());
    }
    return X509Certificate2.CreateFromPemFile(crt, keyFile);
}
