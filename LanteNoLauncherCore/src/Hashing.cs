using System.Security.Cryptography;

namespace LanteNo.Launcher.Core;

/// <summary>SHA-256 as the manifest writes it: 64 lower-case hex digits.</summary>
public static class Hashing
{
    public static string Sha256(byte[] data)
    {
        // The digest is returned in the same lower-case form that IsSha256Hex accepts.
        using var sha = SHA256.Create();
        return Hex(sha.ComputeHash(data));
    }

    /// <summary>Hashes a file in chunks, reporting the bytes read so far.</summary>
    public static async Task<string> Sha256FileAsync(string path, IProgress<long>? bytesDone, CancellationToken ct)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // The 128 KiB stream buffer matches the read buffer below.
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 131072,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        var buffer = new byte[131072];
        long done = 0;
        int read;
        while ((read = await file.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
        {
            sha.AppendData(buffer, 0, read);
            done += read;
            // Reports the running total, not the bytes of this chunk.
            bytesDone?.Report(done);
        }
        return Hex(sha.GetHashAndReset());
    }

    /// <summary>
    /// Only lower-case hex is accepted: an upper-case digest from the manifest is refused, not
    /// normalised.
    /// </summary>
    public static bool IsSha256Hex(string? s) =>
        s is { Length: 64 } && s.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    private static string Hex(byte[] hash) => Convert.ToHexString(hash).ToLowerInvariant();
}
