/*
 * Tests UpdateVerifier in three parts. A signed file verifies, and a changed version, key, hash,
 * URL scheme or file byte makes it fail. The signing payload has an exact format and refuses bad
 * manifests. Versions compare as numbers. Each test instance gets its own temporary folder, which
 * Dispose deletes.
 */
using System.Security.Cryptography;
using DalneTra.Core.Models;
using DalneTra.Core.Services;

namespace DalneTra.Tests;

public sealed class UpdateVerifierTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("dalnetra-update-").FullName;

    public void Dispose() => Directory.Delete(_directory, true);

    [Fact]
    public void VerifiesASignedFileAndRejectsChanges()
    {
        using var key = RSA.Create(2048);
        var path = Path.Combine(_directory, "setup.exe");
        File.WriteAllBytes(path, [1, 2, 3, 4]);
        var manifest = TestSigning.SignedManifest(key, "2.1.0", File.ReadAllBytes(path));
        var publicKey = key.ExportSubjectPublicKeyInfoPem();

        Assert.True(UpdateVerifier.VerifyFile(path, manifest, publicKey));

        // This still verifies because the payload lowercases the hash before signing and before
        // checking, as the payload test shows.
        manifest.Sha256 = manifest.Sha256.ToUpperInvariant();
        Assert.True(UpdateVerifier.VerifyFile(path, manifest, publicKey));

        var otherVersion = TestSigning.SignedManifest(key, "2.1.0", File.ReadAllBytes(path));
        // The version changes after signing, so the signature no longer matches the payload.
        otherVersion.Version = "2.1.1";
        Assert.False(UpdateVerifier.VerifyFile(path, otherVersion, publicKey));

        using var otherKey = RSA.Create(2048);
        Assert.False(UpdateVerifier.VerifyFile(path, manifest, otherKey.ExportSubjectPublicKeyInfoPem()));

        var malformed = TestSigning.SignedManifest(key, "2.1.0", File.ReadAllBytes(path));
        // Non-hex characters in the hash make verification return false rather than throw.
        malformed.Sha256 = "zz" + malformed.Sha256[2..];
        Assert.False(UpdateVerifier.VerifyFile(path, malformed, publicKey));

        var plainHttp = TestSigning.SignedManifest(key, "2.1.0", File.ReadAllBytes(path));
        plainHttp.Url = "http://updates.example/setup.exe";
        Assert.False(UpdateVerifier.VerifyFile(path, plainHttp, publicKey));

        File.WriteAllBytes(path, [1, 2, 3, 5]);
        Assert.False(UpdateVerifier.VerifyFile(path, manifest, publicKey));
    }

    [Fact]
    public void SigningPayloadRefusesBadManifests()
    {
        // The space in the URL is percent-encoded and the uppercase hash is lowercased.
        // SignatureVersion at its default passes, while 1 is refused.
        var good = new UpdateManifest { Version = "2.1", Url = "https://updates.example/a b.exe", Sha256 = new string('A', 64) };
        Assert.Equal($"dalnetra-update-v2\n2.1\nhttps://updates.example/a%20b.exe\n{new string('a', 64)}\n",
            System.Text.Encoding.UTF8.GetString(UpdateVerifier.CreateSigningPayload(good)));

        Assert.Throws<InvalidDataException>(() => UpdateVerifier.CreateSigningPayload(new UpdateManifest { SignatureVersion = 1, Version = "2.1", Url = good.Url, Sha256 = good.Sha256 }));
        Assert.Throws<InvalidDataException>(() => UpdateVerifier.CreateSigningPayload(new UpdateManifest { Version = "two", Url = good.Url, Sha256 = good.Sha256 }));
        Assert.Throws<InvalidDataException>(() => UpdateVerifier.CreateSigningPayload(new UpdateManifest { Version = "2.1", Url = "http://updates.example/a.exe", Sha256 = good.Sha256 }));
        // "abcd" is valid hex but not 64 digits, so it is refused as invalid data; the odd-length
        // "abc" surfaces as a FormatException instead.
        Assert.Throws<InvalidDataException>(() => UpdateVerifier.CreateSigningPayload(new UpdateManifest { Version = "2.1", Url = good.Url, Sha256 = "abcd" }));
        Assert.Throws<FormatException>(() => UpdateVerifier.CreateSigningPayload(new UpdateManifest { Version = "2.1", Url = good.Url, Sha256 = "abc" }));
    }

    [Fact]
    public void IsNewerComparesParsedVersions()
    {
        // Components compare as numbers, so 10 beats 9 where text order would not. An equal
        // version is not newer, and an unparsable string gives false.
        Assert.True(UpdateVerifier.IsNewer("2.10.0", new Version(2, 9, 9)));
        Assert.False(UpdateVerifier.IsNewer("2.0.0", new Version(2, 0, 0)));
        Assert.False(UpdateVerifier.IsNewer("latest", new Version(1, 0)));
    }
}
