using LanteNo.Launcher.Core;

namespace LanteNo.Launcher;

/// <summary>
/// The test options of a local-test build. The options are accepted only in a build with
/// <see cref="LocalTest.Compiled"/> true — player builds refuse them outright.
/// </summary>
sealed record LocalTestOptions(string ManifestFile, byte[] PublicKey, string? ObjectDir = null);

static class LocalTest
{
#if LOCAL_TEST
    public const bool Compiled = true;
#else
    public const bool Compiled = false;
#endif
    public const string ManifestOption = "--test-manifest";
    public const string KeyOption = "--test-key";
    public const string FilesOption = "--test-files";
    public const string VersionSuffix = "localtest";

    public static LocalTestOptions? Parse(IReadOnlyList<string> args, bool allowed, out string? refusal)
    {
        refusal = null;
        // Any argument starting with --test- counts, even unknown ones, so a player build refuses
        // them rather than ignoring them.
        var names = args.Any(a => a.StartsWith("--test-", StringComparison.OrdinalIgnoreCase));
        if (!allowed)
        {
            if (names) refusal = "This launcher does not accept test options. Start it without them.";
            return null;
        }
        string? Value(string name)
        {
            // Stops one short of the end, so an option given last without a value reads as absent;
            // the first occurrence wins.
            for (var i = 0; i < args.Count - 1; i++)
                if (args[i].Equals(name, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
            return null;
        }
        var file = Value(ManifestOption);
        var key = Value(KeyOption);
        if (file is null || key is null)
        {
            refusal = "This is a local-test build of the launcher. It only starts from Local-Test.bat (--test-manifest <file> --test-key <public key>). Players use the normal launcher.";
            return null;
        }
        byte[] publicKey;
        // Bad base64 becomes empty so it fails the length check with the same refusal.
        try { publicKey = Convert.FromBase64String(key); }
        catch (FormatException) { publicKey = []; }
        if (publicKey.Length != 32)
        {
            refusal = KeyOption + " is not a public key.";
            return null;
        }
        if (!File.Exists(file))
        {
            refusal = "Test manifest not found: " + file;
            return null;
        }
        // The files folder is optional; only a folder that is named but missing refuses.
        var objectDir = Value(FilesOption);
        if (objectDir is not null && !Directory.Exists(objectDir))
        {
            refusal = "Test files folder not found: " + objectDir;
            return null;
        }
        // Paths are resolved against the current directory at parse time.
        return new(Path.GetFullPath(file), publicKey,
            objectDir is null ? null : Path.GetFullPath(objectDir));
    }
}
