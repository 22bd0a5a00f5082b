using System.Security.Cryptography;



namespace Elrivia.Update;



/// <summary>

/// Signing of manifests. The exact same bytes are signed and verified (ECDSA P-256, raw r||s signature),

/// so even a file the client has already read can be checked before anything acts on it.

/// </summary>

public static class ManifestSigner

{

    public static (string privatePem, string publicKeyBase64) CreateKey()

    {

        using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        return (ec.ExportPkcs8PrivateKeyPem(), Convert.ToBase64String(ec.ExportSubjectPublicKeyInfo()));

    }



    /// <summary>The base64 public key matching a private key.</summary>

    public static string PublicKeyOf(string privatePem)

    {

        using var ec = ECDsa.Create();

        ec.ImportFromPem(privatePem);

        return Convert.ToBase64String(ec.ExportSubjectPublicKeyInfo());

    }



    public static string Sign(byte[] manifestBytes, string privatePem)

    {

        using var ec = ECDsa.Create();

        ec.ImportFromPem(privatePem);

        var sig = ec.SignData(manifestBytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

        return Convert.ToBase64String(sig);

    }



    /// <summary>The client's side. Ignores any key it cannot read rather than crashing.</summary>

    public static bool Verify(byte[] manifestBytes, string signatureBase64, params string[] publicKeysBase64)

    {

        byte[] sig;

        // A null signature is read as empty, and a signature that is not base64 fails the check
        // instead of throwing.
        try { sig = Convert.FromBase64String((signatureBase64 ?? "").Trim()); }

        catch (FormatException) { return false; }

        // Any one key that verifies is enough, which lets several pinned keys be accepted side by
        // side.
        foreach (var key in publicKeysBase64)

        {

            if (string.IsNullOrEmpty(key)) continue;

            byte[] der;

            try { der = Convert.FromBase64String(key); }

            catch (FormatException) { continue; }

            try

            {

                using var ec = ECDsa.Create();

                // The key must be DER SubjectPublicKeyInfo, which is what CreateKey and
                // PublicKeyOf export.
                ec.ImportSubjectPublicKeyInfo(der, out _);

                // Signatures are 64-byte fixed-width r||s, matching Sign, not DER-encoded.
                if (ec.VerifyData(manifestBytes, sig, HashAlgorithmName.SHA256,

                        DSASignatureFormat.IeeeP1363FixedFieldConcatenation))

                    return true;

            }

            catch (Exception ex) when (ex is CryptographicException or PlatformNotSupportedException)

            {

                // Where this runtime cannot use ECDsa, fall back to the portable implementation.

                if (P256.Verify(manifestBytes, sig, der)) return true;

            }



            // A key type this runtime does not support must not fail the updates it does understand.



        }

        // No keys, or keys that are all empty or unreadable, always give false.
        return false;

    }

}
