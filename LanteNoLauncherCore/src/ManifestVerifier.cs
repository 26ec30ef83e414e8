/*
 * Turns a downloaded manifest envelope into a VerifiedManifest, or throws a ManifestException with
 * a Malformed, BadSignature, Rollback or Invalid error. Verify runs in a fixed order: it caps the
 * size, decodes the envelope, checks the signature against the trusted keys, reads only the
 * version header, then fully parses and validates the manifest. The private Check helpers each
 * reject one section, and they share the Bad factory and the size and hash checks in CheckBlob.
 * CheckVariantsAgainstBase is a separate public step that compares variant paths with a base index
 * obtained elsewhere.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanteNo.Launcher.Core;

/// <summary>Verifies a manifest envelope into something the sync may act on.</summary>
public static class ManifestVerifier
{
    /// <summary>The largest manifest file accepted.</summary>
    public const int MaxEnvelopeBytes = 1_048_576;

    /// <summary>The most variation groups a manifest may carry.</summary>
    public const int MaxVariantGroups = 8;

    /// <summary>The most choices in one group.</summary>
    public const int MaxVariantOptions = 8;

    /// <summary>The most files an option may omit.</summary>
    public const int MaxOmitPerOption = 32;

    /// <summary>The most files one option may list under files:.</summary>
    public const int MaxVariantFilesPerOption = 64;

    /// <summary>
    /// Used only for the header pass. It rejects a payload that repeats a property name, so the
    /// header cannot hold two different schema or version values.
    /// </summary>
    private static readonly JsonSerializerOptions HeaderOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        AllowDuplicateProperties = false,
    };

    /// <summary>
    /// The version fields of a manifest, read before the rest is parsed,
    /// so a newer schema is still recognized and its launcher entry checked.
    /// </summary>
    private sealed record Header
    {
        public int Schema { get; init; }
        public long ManifestVersion { get; init; }
        public LauncherEntry? Launcher { get; init; }
    }

    /// <summary>Verifies the file, or throws a <c>ManifestException</c>.</summary>
    public static VerifiedManifest Verify(byte[] envelopeBytes, TrustConfig trust,
        long highestSeenVersion)
    {
        // The limit is checked before any parsing. A file of exactly 1,048,576 bytes is still
        // accepted.
        if (envelopeBytes.Length > MaxEnvelopeBytes)
            throw new ManifestException(ManifestError.Malformed,
                "Manifest file is too large.");

        byte[] payload;
        byte[] signature;
        try
        {
            ManifestEnvelope? envelope = JsonSerializer.Deserialize<ManifestEnvelope>(
                envelopeBytes, ManifestJson.Options);
            // The ManifestException thrown here is not caught by the filter below, which wraps
            // only JSON and Base64 errors. It therefore keeps its own message.
            if (envelope is null || envelope.Payload.Length == 0)
                throw new ManifestException(ManifestError.Malformed, "Envelope has no payload.");
            payload = Convert.FromBase64String(envelope.Payload);
            // A signature that is not valid Base64 becomes an empty array instead of a Malformed
            // error. The envelope then goes on to the key check.
            signature = TryBase64(envelope.Sig);
        }
        catch (Exception e) when (e is JsonException or FormatException)
        {
            throw new ManifestException(ManifestError.Malformed, "Envelope is not valid.", e);
        }

        // The payload is not parsed until it matches a trusted key. If PublicKeys is empty, Any
        // returns false and every manifest fails here with BadSignature.
        if (!trust.PublicKeys.Any(key => ManifestSigner.Verify(payload, signature, key)))
            throw new ManifestException(ManifestError.BadSignature,
                "Signature does not match any trusted key.");

        Header header;
        try
        {
            // A payload that is the JSON literal null deserializes to null. It is reported as
            // Malformed through the throw expression inside this try.
            header = JsonSerializer.Deserialize<Header>(payload, HeaderOptions)
                     ?? throw new ManifestException(ManifestError.Malformed, "Payload is empty.");
        }
        catch (JsonException e)
        {
            throw new ManifestException(ManifestError.Malformed, "Payload is not a manifest.", e);
        }
        if (header.Schema < 1)
            throw new ManifestException(ManifestError.Invalid, $"Bad schema {header.Schema}.");
        if (header.ManifestVersion < 1)
            throw new ManifestException(ManifestError.Invalid,
                $"Bad manifest version {header.ManifestVersion}.");
        // An equal version is allowed, so the same manifest can be verified again. For example,
        // with highestSeenVersion 12, version 12 passes and version 11 is rejected as Rollback.
        if (header.ManifestVersion < highestSeenVersion)
            throw new ManifestException(ManifestError.Rollback,
                $"Manifest version {header.ManifestVersion} is older than {highestSeenVersion} " +
                "seen before.");

        // The launcher entry is checked before the schema branch, so even a manifest of a newer
        // schema must carry a valid launcher.
        CheckLauncher(header.Launcher, trust.Urls);
        // For a newer schema, only the header has been parsed. The result keeps the schema,
        // version and launcher but has an empty base, file list and rules, and it is flagged
        // SelfUpdateOnly.
        if (header.Schema > Manifest.SupportedSchema)
            return new VerifiedManifest(
                new Manifest { Schema = header.Schema, ManifestVersion = header.ManifestVersion,
                    Launcher = header.Launcher, Base = new() { SourceSha256 = "", Index = new() { Url = "", Sha256 = "" } },
                    Files = [], Rules = new() }, SelfUpdateOnly: true);
        if (header.Schema < Manifest.SupportedSchema)
            throw new ManifestException(ManifestError.Invalid,
                $"Schema {header.Schema} is no longer supported.");

        Manifest manifest;
        try
        {
            manifest = JsonSerializer.Deserialize<Manifest>(payload, ManifestJson.Options)!;
        }
        catch (JsonException e)
        {
            throw new ManifestException(ManifestError.Malformed, "Payload is not a manifest.", e);
        }

        // CheckVariants reads manifest.Files and manifest.Rules.KeepIfPresent. It runs last so
        // that both have already been checked as non-null here.
        CheckBase(manifest.Base, trust.Urls);
        CheckFiles(manifest.Files, trust.Urls);
        CheckRules(manifest.Rules);
        CheckVariants(manifest, trust.Urls);
        return new VerifiedManifest(manifest, SelfUpdateOnly: false);
    }

    /// <summary>The variation block, checked on its own.</summary>
    public static void CheckVariants(Manifest manifest, UrlPolicy urls)
    {
        List<VariantGroup>? groups = manifest.Variants;
        if (groups is null) return;
        if (groups.Count > MaxVariantGroups)
            throw Bad("Too many variant groups.");

        // Manifest paths are normalized the same way as variant paths, so a case or separator
        // variant of a patch file still counts as a clash.
        var manifestPaths = new HashSet<string>(
            manifest.Files.Select(f => PathSafety.NormalizeWritable(f.Path, true)),
            StringComparer.OrdinalIgnoreCase);
        // One file may be managed by one group only.
        var owner = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var seenGroups = new HashSet<string>(StringComparer.Ordinal);

        foreach (VariantGroup group in groups)
        {
            // A group is rejected if it is null, if its id repeats, if its text is bad or if it
            // has fewer than 1 or more than 8 options.
            if (group is null) throw Bad("Null variant group.");
            CheckVariantId(group.Id, "group");
            if (!seenGroups.Add(group.Id))
                throw Bad($"Duplicate variant group '{group.Id}'.");
            CheckVariantText(group.Title, 40, $"title of group '{group.Id}'", required: true);
            CheckVariantText(group.Description, 160, $"description of group '{group.Id}'",
                required: false);
            if (group.Options is null || group.Options.Count < 1
                || group.Options.Count > MaxVariantOptions)
                throw Bad($"Variant group '{group.Id}' needs 1 to {MaxVariantOptions} options.");

            var optionIds = new HashSet<string>(StringComparer.Ordinal);
            // Every path the group's options name, for the one-group-per-file check.
            var groupPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (VariantOption option in group.Options)
            {
                if (option is null) throw Bad($"Null option in variant group '{group.Id}'.");
                CheckVariantId(option.Id, $"option of group '{group.Id}'");
                if (!optionIds.Add(option.Id))
                    throw Bad($"Duplicate option '{option.Id}' in variant group '{group.Id}'.");
                CheckVariantText(option.Title, 40, $"title of option '{group.Id}/{option.Id}'",
                    required: true);
                if (option.Files is null || option.Omit is null)
                    throw Bad($"Option '{group.Id}/{option.Id}' has a null list.");
                if (option.Files.Count > MaxVariantFilesPerOption)
                    throw Bad($"Option '{group.Id}/{option.Id}' has too many files.");
                if (option.Omit.Count > MaxOmitPerOption)
                    throw Bad($"Option '{group.Id}/{option.Id}' omits more than " +
                              $"{MaxOmitPerOption} files.");
                // Every path an option names, whatever its list, once only.
                CheckFiles(option.Files, urls);
                var optionPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // File and omit paths are normalized here, as the sequence is enumerated, so case
                // and separator variants of one path collide in optionPaths.
                foreach (string path in option.Files.Select(f => PathSafety.NormalizeWritable(f.Path, true))
                             .Concat(option.Omit.Select(p => CheckOmitPath(p))))
                {
                    // This catches a path that appears in both Files and Omit, or twice in Omit.
                    if (!optionPaths.Add(path))
                        throw Bad($"Option '{group.Id}/{option.Id}' names '{path}' twice.");
                    if (manifestPaths.Contains(path))
                        throw Bad($"Variant path '{path}' is also a patch file.");
                    // A variant path may not match any KeepIfPresent pattern.
                    if (PathPattern.MatchesAny(manifest.Rules.KeepIfPresent, path))
                        throw Bad($"Variant path '{path}' is a player-owned file.");
                    // Paths are pooled per group. Two options of one group may name the same file,
                    // which is how alternatives swap it, but two groups may not.
                    groupPaths.Add(path);
                }
            }
            // A null Default becomes an empty string, which no option id can equal because ids are
            // 1 to 24 characters long. The group is then rejected.
            if (!optionIds.Contains(group.Default ?? ""))
                throw Bad($"Variant group '{group.Id}' has no option '{group.Default}' to default to.");
            // Ownership is recorded only after all options of the group are read. Overlap within a
            // group therefore passes, and the second group to claim a path is named in the error.
            foreach (string path in groupPaths)
                if (!owner.TryAdd(path, group.Id))
                    throw Bad(
                        $"Variant path '{path}' is in two groups ('{owner[path]}' and '{group.Id}').");
        }
    }

    /// <summary>Checks that every variant path is a file of the base client.</summary>
    public static void CheckVariantsAgainstBase(Manifest manifest, BaseIndex index)
    {
        List<VariantGroup>? groups = manifest.Variants;
        // Run after CheckVariants and the base index download; it assumes the lists were already
        // checked as non-null and the paths valid, and compares them normalized, as Merge does.
        if (groups is null || groups.Count == 0) return;
        // Every path in an option's Files and Omit must be present in the base index. For example,
        // omitting a file that the base client does not ship is rejected.
        var basePaths = new HashSet<string>(index.Files.Select(f => PathSafety.NormalizeWritable(f.Path, true)),
            StringComparer.OrdinalIgnoreCase);
        foreach (VariantGroup group in groups)
            foreach (VariantOption option in group.Options)
                foreach (string path in option.Files.Select(f => f.Path).Concat(option.Omit)
                             .Select(p => PathSafety.NormalizeWritable(p, true)))
                    if (!basePaths.Contains(path))
                        throw Bad($"Variant path '{path}' ({group.Id}/{option.Id}) is not a file of the base client.");
    }

    private static string CheckOmitPath(string? path)
    {
        string normalized = PathSafety.NormalizeWritable(path ?? "", true);
        // The listed paths are compared ignoring case, so a case variant of one of them is also
        // refused.
        if (NeverOmitted.Contains(normalized, StringComparer.OrdinalIgnoreCase))
            throw Bad($"'{normalized}' can never be omitted.");
        return normalized;
    }

    private static readonly string[] NeverOmitted =
        { "system/L2.exe", "system/L2.bin", "system/L2.ini" };

    /// <summary>An id: lowercase letters, digits and dashes, starting with a letter.</summary>
    private static void CheckVariantId(string? id, string what)
    {
        // The id must be 1 to 24 characters, with a lowercase ASCII letter first. For example,
        // "hd-ui2" passes, while "2d" fails on its first character and "Hd" fails on case.
        bool ok = id is { Length: >= 1 and <= 24 }
                  && char.IsAsciiLetterLower(id[0])
                  && id.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c == '-');
        if (!ok) throw Bad($"Bad id for variant {what}.");
    }

    /// <summary>A field the client shows.</summary>
    private static void CheckVariantText(string? text, int max, string what, bool required)
    {
        // Only null skips an optional field. An empty or whitespace description is still rejected.
        if (text is null && !required) return;
        // Control characters are refused anywhere in text the client shows, as are text longer
        // than the limit and blank required text.
        if (string.IsNullOrWhiteSpace(text) || text.Length > max || text.Any(char.IsControl))
            throw Bad($"Bad {what}.");
    }

    private static ManifestException Bad(string detail) =>
        new(ManifestError.Invalid, detail);

    private static void CheckLauncher(LauncherEntry? launcher, UrlPolicy urls)
    {
        if (launcher is null) throw new ManifestException(ManifestError.Invalid, "No launcher entry.");
        if (!TryParseVersion(launcher.Version, out _))
            throw new ManifestException(ManifestError.Invalid,
                $"Bad launcher version '{launcher.Version}'.");
        // The launcher must have a size of at least 1 byte and a well-formed SHA-256, and its URL
        // must pass the trusted URL policy.
        CheckBlob("launcher", launcher.Size, launcher.Sha256, minSize: 1);
        urls.Check(launcher.Url);
    }

    private static void CheckBase(BaseInfo? baseInfo, UrlPolicy urls)
    {
        if (baseInfo is null) throw new ManifestException(ManifestError.Invalid, "No base entry.");
        if (!Hashing.IsSha256Hex(baseInfo.SourceSha256 ?? ""))
            throw new ManifestException(ManifestError.Invalid, "Bad base source SHA-256.");
        if (baseInfo.Index is null) throw new ManifestException(ManifestError.Invalid, "No base index.");
        CheckBlob("base index", baseInfo.Index.Size, baseInfo.Index.Sha256, minSize: 1);
        // 8 << 20 is 8,388,608 bytes, so the base index may be at most 8 MiB.
        if (baseInfo.Index.Size > 8 << 20)
            throw new ManifestException(ManifestError.Invalid, "Base index is too large.");
        if (baseInfo.FileCount < 1 || baseInfo.TotalSize < 1)
            throw new ManifestException(ManifestError.Invalid, "Bad base file count or size.");
        urls.Check(baseInfo.Index.Url);
    }

    private static void CheckRules(SyncRules? rules)
    {
        if (rules is null) throw new ManifestException(ManifestError.Invalid, "No rules.");
        // KeepIfPresent and DeleteExtras are required, and a null for either fails as a bad rule
        // list. QuarantineUnknown is optional and treated as empty when null. Each list holds at
        // most 500 patterns.
        foreach (List<string> list in new[] { rules.KeepIfPresent, rules.DeleteExtras,
                                              rules.QuarantineUnknown ?? [] })
        {
            if (list is null || list.Count > 500)
                throw new ManifestException(ManifestError.Invalid, "Bad rule list.");
            foreach (string pattern in list) PathPattern.Validate(pattern);
        }
        // A quarantine pattern names files, not folders, and may not also be
        // player-owned: keeping a file and quarantining it can never both happen.
        foreach (string pattern in rules.QuarantineUnknown ?? [])
        {
            if (PathPattern.IsFolderPattern(pattern))
                throw Bad($"Quarantine pattern '{pattern}' is a folder pattern.");
            // This compares the pattern text ignoring case. It does not test whether two different
            // patterns match the same files.
            if (rules.KeepIfPresent.Contains(pattern, StringComparer.OrdinalIgnoreCase))
                throw Bad($"Quarantine pattern '{pattern}' is also a player-owned file pattern.");
        }
    }

    private static void CheckFiles(List<FileEntry>? files, UrlPolicy urls)
    {
        if (files is null) throw new ManifestException(ManifestError.Invalid, "No file list.");
        // Duplicates are found after normalization and ignoring case, so two spellings of one path
        // collide.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (FileEntry entry in files)
        {
            if (entry is null) throw new ManifestException(ManifestError.Invalid, "Null file entry.");
            string path = PathSafety.NormalizeWritable(entry.Path, true);
            if (!seen.Add(path)) throw new ManifestException(ManifestError.Invalid, $"Duplicate path '{path}'.");
            // A minimum size of 0 lets empty files be listed. A packed object must be at least 1
            // byte.
            CheckBlob(path, entry.Size, entry.Sha256, minSize: 0);
            urls.Check(entry.Url);
            switch (entry.Enc)
            {
                case null:
                case "none":
                    // && binds tighter than ||. An unencoded entry may repeat its own hash and
                    // size as Object and Packed but may not name different ones. For example,
                    // Object equal to Sha256 with Packed absent passes.
                    if (entry.Object is not null && entry.Object != entry.Sha256
                        || entry.Packed is not null && entry.Packed != entry.Size)
                        throw new ManifestException(ManifestError.Invalid,
                            $"'{path}' is stored as itself but names another object.");
                    break;
                case "gzip":
                    // A gzip entry must name both the compressed object's hash and its packed
                    // size. They are checked like any blob, but with a minimum size of 1.
                    if (entry.Object is null || entry.Packed is null)
                        throw new ManifestException(ManifestError.Invalid,
                            $"'{path}' is compressed but has no object.");
                    CheckBlob($"{path} (object)", entry.Packed.Value, entry.Object, minSize: 1);
                    break;
                default:
                    // Any encoding other than null, "none" or "gzip" rejects the whole manifest.
                    throw new ManifestException(ManifestError.Invalid,
                        $"Unknown encoding '{entry.Enc}' for '{path}'.");
            }
        }
    }

    private static void CheckBlob(string what, long size, string? sha256, long minSize)
    {
        if (size < minSize) throw new ManifestException(ManifestError.Invalid, $"Bad size {size} for {what}.");
        if (sha256 is null || !Hashing.IsSha256Hex(sha256))
            throw new ManifestException(ManifestError.Invalid, $"Bad SHA-256 for {what}.");
    }

    /// <summary>Digits and dots only: <c>Version.TryParse</c> takes signs and spaces too.</summary>
    public static bool TryParseVersion(string? text, out Version version)
    {
        // On failure, version is set to 0.0 so the out value is always assigned.
        version = new Version(0, 0);
        // The character filter runs first, so "1.2 " and "+1.2" are refused. Version.TryParse then
        // still refuses text such as "1", "1..2" or an out-of-range component, while "1.2.3"
        // passes.
        if (string.IsNullOrEmpty(text) || text.Any(c => !char.IsAsciiDigit(c) && c != '.'))
            return false;
        if (!Version.TryParse(text, out Version? parsed)) return false;
        version = parsed;
        return true;
    }

    private static byte[] TryBase64(string? text)
    {
        // Invalid Base64 does not throw. It yields an empty array.
        try { return Convert.FromBase64String(text ?? ""); }
        catch (FormatException) { return []; }
    }
}
