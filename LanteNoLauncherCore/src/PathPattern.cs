using System.Text.RegularExpressions;

namespace LanteNo.Launcher.Core;

/// <summary>
/// The patterns of <see cref="SyncRules"/>, matched case-insensitively against relative paths:
/// <list type="bullet">
/// <item>"screenshots/" (ends with a slash) is a folder pattern: every file below that folder;</item>
/// <item>"system/*.dll" or "system/l2.ini" is a file pattern: files directly in that folder whose
/// name fits, with '*' for any run of characters and '?' for one.</item>
/// </list>
/// </summary>
public static class PathPattern
{
    /// <summary>Throws a ManifestException for a pattern that is not one of the two forms.</summary>
    public static void Validate(string pattern)
    {
        var body = pattern?.TrimEnd('/') ?? "";
        if (body.Length == 0 || pattern!.Length - body.Length > 1 || pattern.Contains('\\')
            || Folder(pattern).IndexOfAny(['*', '?']) >= 0)
            throw new ManifestException(ManifestError.Invalid, $"Bad rule pattern '{pattern}'.");
        // The wildcards stand in for letters; what is left must be a safe relative path.
        PathSafety.NormalizeWritable(body.Replace('*', 'x').Replace('?', 'x'), true);
    }

    public static bool IsFolderPattern(string pattern) => pattern.EndsWith('/');

    /// <summary>The folder a pattern looks in ("" for the install root).</summary>
    public static string Folder(string pattern)
    {
        var body = pattern.TrimEnd('/');
        if (IsFolderPattern(pattern))
            return body;
        var slash = body.LastIndexOf('/');
        return slash < 0 ? "" : body[..slash];
    }

    public static bool Matches(string pattern, string relative)
    {
        var path = relative.Replace('\\', '/');
        var folder = Folder(pattern);
        if (IsFolderPattern(pattern))
            return path.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase);
        var slash = path.LastIndexOf('/');
        if (!string.Equals(slash < 0 ? "" : path[..slash], folder, StringComparison.OrdinalIgnoreCase))
            return false;
        var name = pattern[(pattern.LastIndexOf('/') + 1)..];
        var regex = "^" + Regex.Escape(name).Replace("\\*", ".*").Replace("\\?", ".") + "$";
        return Regex.IsMatch(path[(slash + 1)..], regex, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    public static bool MatchesAny(IEnumerable<string> patterns, string relative) =>
        patterns.Any(p => Matches(p, relative));
}
