/*
 * Builds a manifest with the file's lowercase hex SHA-256, then signs UpdateVerifier's own payload
 * for it with RSA-PSS over SHA-256, so tests sign exactly what verification checks.
 */
using System.Security.Cryptography;
using DalneTra.Core.Models;
using DalneTra.Core.Services;

namespace DalneTra.Tests;

internal static class TestSigning
{
    public static UpdateManifest SignedManifest(RSA key, string version, byte[] file, string url = "https://updates.example/setup.exe")
    {
        var manifest = new UpdateManifest { Version = version, Url = url, Sha256 = Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant() };
        manifest.Signature = Convert.ToBase64String(key.SignData(UpdateVerifier.CreateSigningPayload(manifest), HashAlgorithmName.SHA256, RSASignaturePadding.Pss));
        return manifest;
    }
}
