using System.Security.Cryptography;

namespace Agon.Patch;

/// <summary>
/// One signature per signed document, over the document's exact bytes.
/// ECDSA P-256 with SHA-256; <c>IeeeP1363FixedFieldConcatenation</c> is the fixed-width <c>r||s</c>
/// form with no DER — byte-stable and unambiguous. Keys are PKCS#8 / SubjectPublicKeyInfo PEM.
/// </summary>
public static class Signing
{
    public const string Alg = "ecdsa-p256-sha256";

    public static (string privatePem, string publicPem) Generate()
    {
        using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (ec.ExportPkcs8PrivateKeyPem(), ec.ExportSubjectPublicKeyInfoPem());
    }

    /// <summary>A short stable identifier for pinning: first 16 hex of the SHA-256 of the public key DER.</summary>
    public static string KeyId(string publicPem)
    {
        using var ec = ECDsa.Create();
        ec.ImportFromPem(publicPem.AsSpan());
        // The id comes from the re-exported DER, so PEM line wrapping does not change it. Sixteen
        // hex digits are 64 bits of the hash.
        return Hash.Sha256(ec.ExportSubjectPublicKeyInfo())[..16];
    }

    public static string PublicFromPrivate(string privatePem)
    {
        using var ec = ECDsa.Create();
        ec.ImportFromPem(privatePem.AsSpan());
        return ec.ExportSubjectPublicKeyInfoPem();
    }

    public static SignatureFile Sign(byte[] data, string privatePem)
    {
        using var ec = ECDsa.Create();
        ec.ImportFromPem(privatePem.AsSpan());
        var sig = ec.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        // The key id is derived from the signing key's own public half, so it equals KeyId of the
        // matching public PEM.
        return new SignatureFile { Alg = Alg, KeyId = KeyId(ec.ExportSubjectPublicKeyInfoPem()), Sig = Convert.ToBase64String(sig) };
    }

    /// <summary>
    /// Verifies a signature against pinned PEM public-key text. <paramref name="reason"/> says why it
    /// failed, which is the difference between a publisher error and an attack when you are reading a log.
    /// </summary>
    public static bool Verify(byte[] data, byte[] sigFileBytes, string publicPem, out string reason)
    {
        // Malformed JSON, base64 or PEM all end in the catch below, so Verify returns false
        // instead of throwing.
        try
        {
            var sf = Json.Parse<SignatureFile>(sigFileBytes);
            // The checks run in order of algorithm, then key id, then signature, so reason names
            // the first mismatch.
            if (sf.Alg != Alg) { reason = $"unsupported signature algorithm '{sf.Alg}'"; return false; }
            var id = KeyId(publicPem);
            if (!string.Equals(sf.KeyId, id, StringComparison.Ordinal))
            {
                reason = $"signed by unknown key {sf.KeyId} (expected {id})";
                return false;
            }
            using var ec = ECDsa.Create();
            ec.ImportFromPem(publicPem.AsSpan());
            // P1363 expects fixed-width r and s, so a DER-encoded signature does not fit this
            // format.
            var ok = ec.VerifyData(data, Convert.FromBase64String(sf.Sig), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            reason = ok ? "ok" : "signature does not match the content";
            return ok;
        }
        catch (Exception ex)
        {
            reason = "malformed signature: " + ex.Message;
            return false;
        }
    }
}
