namespace LanteNo.Launcher.Core;

/// <summary>
/// One file of the target as the sync handles it: where it goes, what it must hash to, and
/// the object that brings it (<see cref="Packed"/> bytes, gzip'd or raw).
/// </summary>
public sealed record SyncItem(
    string Path,
    long Size,
    string Sha256,
    Uri Url,
    string Object,
    long Packed,
    bool Gzip,
    bool KeepIfPresent,
    bool IsPatch);

/// <summary>What a sync will do to an install folder, as the <see cref="Syncer"/> found it.</summary>
public sealed class SyncPlan
{
    /// <summary>Every file was hashed, whatever the cache said (Repair).</summary>
    public bool FullVerify { get; init; }

    /// <summary>The size of the base client's files in the target.</summary>
    public long BaseTotalSize { get; init; }

    public List<SyncItem> ToFetch { get; } = [];

    /// <summary>Extras under deleteExtras: deleted.</summary>
    public List<string> ToDelete { get; } = [];

    /// <summary>Unknown program files under quarantineUnknown: moved to the quarantine folder.</summary>
    public List<string> ToQuarantine { get; } = [];

    /// <summary>Files a setting leaves out that are still on disk.</summary>
    public List<OmittedFile> ToRemove { get; } = [];

    /// <summary>Path → the size of the file the fetch replaces (0 when it is missing).</summary>
    public Dictionary<string, long> ExistingSizes { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Path → why it is fetched ("missing", "size differs", …).</summary>
    public Dictionary<string, string> Reasons { get; } = new(StringComparer.OrdinalIgnoreCase);

    public bool IsEmpty => ToFetch.Count + ToDelete.Count + ToQuarantine.Count + ToRemove.Count == 0;

    public long BytesToDownload => ToFetch.Sum(i => i.Packed);

    /// <summary>How much more the folder holds once the plan is applied: each fetched file
    /// less the one it replaces.</summary>
    public long BytesNeeded =>
        ToFetch.Sum(i => Math.Max(0, i.Size - (ExistingSizes.TryGetValue(i.Path, out var had) ? had : 0)));
}
