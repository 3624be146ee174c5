/*
 * Decides whether an advertised version is newer and verifies a downloaded update. The file's
 * SHA-256 hash must equal the manifest digest. An RSA-PSS signature over a canonical text built
 * from the manifest must then verify against a PEM public key.
 */
using System.Security.Cryptography;
using System.Text;
using DalneTra.Core.Models;

namespace DalneTra.Core.Services;

public static class UpdateVerifier
{
    public static bool IsNewer(string candidate, Version current)
    {
        // An unparseable candidate counts as not newer. Version ordering treats "1.2" as lower
        // than "1.2.0".
        return Version.TryParse(candidate, out var version) && version > current;
    }

    public static byte[] CreateSigningPayload(UpdateManifest manifest)
    {
        if (manifest.SignatureVersion != 2) throw new InvalidDataException("Unsupported update-signature version.");
        if (!Version.TryParse(manifest.Version, out var version)) throw new InvalidDataException("Invalid update version.");
        if (!Uri.TryCreate(manifest.Url, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps) throw new InvalidDataException("Invalid update URL.");

        var digest = Convert.FromHexString(manifest.Sha256);
        // The digest must decode to exactly the size of a SHA-256 hash; odd-length or non-hex
        // text throws FormatException.
        if (digest.Length != SHA256.HashSizeInBytes) throw new InvalidDataException("Invalid update digest.");

        // Re-encoding to lowercase makes upper- and lowercase manifest digests produce identical
        // payload bytes.
        var normalizedDigest = Convert.ToHexString(digest).ToLowerInvariant();
        // Version.ToString and AbsoluteUri normalize the text, so "01.2" becomes "1.2". The
        // payload ends with a trailing newline that the signer must also include.
        var payload = $"dalnetra-update-v2\n{version}\n{url.AbsoluteUri}\n{normalizedDigest}\n";
        return Encoding.UTF8.GetBytes(payload);
    }

    public static bool VerifyFile(string path, UpdateManifest manifest, string publicKeyPem)
    {
        try
        {
            var digest = Convert.FromHexString(manifest.Sha256);
            // The digest length is checked before the file is opened, so a malformed manifest
            // costs no I/O.
            if (digest.Length != SHA256.HashSizeInBytes) return false;
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.SequentialScan);
            // Both arrays are 32 bytes here. The comparison time does not depend on where the
            // bytes first differ.
            if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(stream), digest)) return false;

            // The signature is checked only after the hash matches; an invalid manifest throws
            // InvalidDataException, which the filter below turns into false.
            var payload = CreateSigningPayload(manifest);
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKeyPem);
            return rsa.VerifyData(payload, Convert.FromBase64String(manifest.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException or IOException or InvalidDataException)
        {
            return false;
        }
    }
}
