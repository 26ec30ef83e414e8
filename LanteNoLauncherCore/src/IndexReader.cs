using System.IO.Compression;
using System.Text.Json;

namespace LanteNo.Launcher.Core;

/// <summary>The base index as published: gzip'd JSON, camelCase like the manifest.</summary>
public static class IndexReader
{
    public static BaseIndex Parse(byte[] gzipped)
    {
        BaseIndex? index;
        try
        {
            using var json = new GZipStream(new MemoryStream(gzipped), CompressionMode.Decompress);
            // A gzip stream that decompresses to JSON null also ends up null here, and the format
            // check below rejects it.
            index = JsonSerializer.Deserialize<BaseIndex>(json, ManifestJson.Options);
        }
        catch (Exception e) when (e is JsonException or InvalidDataException)
        {
            throw new ManifestException(ManifestError.Malformed, "Base index is not valid.", e);
        }
        // Only format 1 is read; a missing file list counts as an unknown format.
        if (index is not { Format: 1, Files: not null })
            throw new ManifestException(ManifestError.Invalid, "Base index has an unknown format.");
        foreach (var entry in index.Files)
        {
            if (entry is null)
                throw new ManifestException(ManifestError.Invalid, "Null base index entry.");
            PathSafety.NormalizeWritable(entry.Path ?? "", true);
            // A raw object is the file itself; a gzip object has its own hash and packed size.
            bool ok = entry.Size >= 0 && Hashing.IsSha256Hex(entry.Sha256) && Hashing.IsSha256Hex(entry.Object)
                && (entry.Enc == "none" && entry.Object == entry.Sha256 && entry.Packed == entry.Size
                    || entry.Enc == "gzip" && entry.Packed >= 1);
            // One bad entry rejects the whole index; no partial index is ever returned.
            if (!ok)
                throw new ManifestException(ManifestError.Invalid, $"Bad base index entry '{entry.Path}'.");
        }
        return index;
    }
}
