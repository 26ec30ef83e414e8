using System.Text.Json;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace LanteNo.Launcher.Core;

/// <summary>
/// Detached Ed25519 manifest signing and envelope construction.
/// </summary>
/// <remarks>
/// The message actually signed is "<see cref="Context"/>" followed by the canonical
/// payload bytes (not the bare payload). The signature covers the exact bytes the
/// envelope carries. Signer and verifier here are the single place to change — keep
/// them in lockstep.
/// </remarks>
public static class ManifestSigner
{
    /// <summary>Raw Ed25519 public key size, bytes.</summary>
    public const int PublicKeySize = 32;
    /// <summary>Raw Ed25519 private key (seed) size, bytes.</summary>
    public const int PrivateKeySize = 32;
    /// <summary>Raw Ed25519 signature size, bytes.</summary>
    public const int SignatureSize = 64;

    /// <summary>
    /// Generates a fresh Ed25519 key pair (private key = 32-byte raw seed; public key =
    /// 32-byte raw).
    /// </summary>
    public static (byte[] PrivateKey, byte[] PublicKey) GenerateKeyPair()
    {
        var gen = new Ed25519KeyPairGenerator();
        gen.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var kp = gen.GenerateKeyPair();
        // GetEncoded yields the 32-byte raw seed and public key, matching PrivateKeySize and
        // PublicKeySize.
        return (((Ed25519PrivateKeyParameters)kp.Private).GetEncoded(), ((Ed25519PublicKeyParameters)kp.Public).GetEncoded());
    }

    /// <summary>Raw public key (32 bytes) of a raw private key seed.</summary>
    public static byte[] PublicKeyOf(byte[] privateKey)
        => new Ed25519PrivateKeyParameters(privateKey, 0).GeneratePublicKey().GetEncoded();

    /// <summary>
    /// Signs the context-prepended bytes of <paramref name="payload"/> with the raw
    /// 32-byte Ed25519 seed <paramref name="privateKey"/>. Returns the raw 64-byte
    /// signature. Callers that want to produce a full envelope should use
    /// <see cref="BuildEnvelope(byte[], byte[])"/> instead.
    /// </summary>
    public static byte[] Sign(byte[] payload, byte[] privateKey)
    {
        // Only the length is checked; any 32 bytes form a valid Ed25519 seed.
        if (privateKey.Length != PrivateKeySize)
        {
            throw new ArgumentException("Private key must be 32 bytes.");
        }
        var signer = new Ed25519Signer();
        signer.Init(true, new Ed25519PrivateKeyParameters(privateKey, 0));
        signer.BlockUpdate(Context, 0, Context.Length);
        signer.BlockUpdate(payload, 0, payload.Length);
        return signer.GenerateSignature();
    }

    /// <summary>
    /// Verifies <paramref name="signature"/> over the context-prepended bytes of
    /// <paramref name="payload"/>. Returns false on a bad key or signature length, a
    /// failed check, or an argument/state error from the signer.
    /// </summary>
    public static bool Verify(byte[] payload, byte[] signature, byte[] publicKey)
    {
        // Wrong lengths are rejected before constructing key parameters, so a short key or
        // truncated signature returns false rather than throwing.
        if (publicKey.Length != PublicKeySize || signature.Length != SignatureSize)
        {
            return false;
        }
        try
        {
            var v = new Ed25519Signer();
            v.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
            // Must feed the same context bytes, in the same order, as Sign does, or every valid
            // envelope fails verification.
            v.BlockUpdate(Context, 0, Context.Length);
            v.BlockUpdate(payload, 0, payload.Length);
            return v.VerifySignature(signature);
        }
        catch (ArgumentException) { return false; }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>Builds the signed envelope for a manifest object.</summary>
    public static byte[] BuildEnvelope(Manifest manifest, byte[] privateKey)
    {
        // The payload signed here is the compact form, and the signature covers exactly these
        // bytes, so a verifier must check the base64-decoded payload as carried rather than a
        // re-serialized manifest.
        var payload = JsonSerializer.SerializeToUtf8Bytes(manifest, ManifestJson.Compact);
        return BuildEnvelope(payload, privateKey);
    }

    /// <summary>Builds the signed envelope for already-serialized canonical payload bytes.</summary>
    public static byte[] BuildEnvelope(byte[] payload, byte[] privateKey)
    {
        // The signature is computed over the raw payload bytes before base64, so the envelope
        // encoding does not affect what is signed.
        var sig = Sign(payload, privateKey);
        var env = new ManifestEnvelope
        {
            Payload = Convert.ToBase64String(payload),
            Sig = Convert.ToBase64String(sig),
        };
        return JsonSerializer.SerializeToUtf8Bytes(env, ManifestJson.Options);
    }

    /// <summary>
    /// Every signature and verification starts with these bytes, so changing them invalidates all
    /// existing signatures; it also keeps a signature over this payload from matching a bare
    /// signature by the same key on other data.
    /// </summary>
    private static readonly byte[] Context = "LanteNo-manifest-v1\n"u8.ToArray();
}
