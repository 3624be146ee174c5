/*
 * Tests the desktop app's update and attachment services without network or real user folders.
 * UpdateService reads feeds and installers through FeedHandler, an in-memory handler that maps
 * absolute URIs to response bytes. AttachmentPreviewService works on a real MailTmClient pointed
 * at the stub mail server, limited to catchmail.io. Every test class constructor calls
 * AppTestEnvironment.Ensure, so downloaded installers and saved attachments land under one
 * temporary folder.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using DalneTra.App.Services;
using DalneTra.Core.Models;
using DalneTra.Core.Services;

namespace DalneTra.Tests;

/// <summary>
/// AppDataPaths resolves once per process from LOCALAPPDATA, and the Downloads folder follows HOME;
/// both point into one temporary folder before any App service runs.
/// </summary>
internal static class AppTestEnvironment
{
    /// <summary>
    /// Static, so it is created once per process and shared by all test classes; the shown code
    /// never deletes it.
    /// </summary>
    public static readonly string Root = Directory.CreateTempSubdirectory("dalnetra-app-").FullName;

    /// <summary>
    /// Runs from each test class constructor, so the variables are set before that class creates
    /// any service.
    /// </summary>
    public static void Ensure()
    {
        Environment.SetEnvironmentVariable("LOCALAPPDATA", Root);
        Environment.SetEnvironmentVariable("HOME", Root);
    }
}

public sealed class UpdateServiceTests
{
    private const string Feed = "https://updates.example/desktop/windows/latest.json";
    /// <summary>
    /// A new instance per test class instance, so files added in one test are not seen by another.
    /// </summary>
    private readonly FeedHandler _handler = new();

    public UpdateServiceTests() => AppTestEnvironment.Ensure();

    [Fact]
    public async Task OffersOnlyANewerVersion()
    {
        using var service = new UpdateService(_handler);
        // 99.0.0 is treated as newer than the current version, so the check offers it and passes
        // on its installer URL.
        _handler.Files[Feed] = JsonSerializer.SerializeToUtf8Bytes(new { version = "99.0.0", url = "https://updates.example/setup.exe" });
        var newer = await service.CheckAsync(Feed, default);
        Assert.True(newer.IsAvailable);
        Assert.Equal("https://updates.example/setup.exe", newer.Manifest!.Url);

        // A version equal to the current one is not offered, and no manifest comes back.
        _handler.Files[Feed] = JsonSerializer.SerializeToUtf8Bytes(new { version = UpdateService.CurrentVersion.ToString() });
        var same = await service.CheckAsync(Feed, default);
        Assert.False(same.IsAvailable);
        Assert.Null(same.Manifest);

        // With no files, the handler answers 404; the failure comes back as a result message
        // rather than an exception.
        _handler.Files.Clear();
        Assert.StartsWith("Не удалось проверить обновления", (await service.CheckAsync(Feed, default)).Message);
    }

    [Fact]
    public async Task ReturnsTheInstallerOnlyWhenItsSignatureMatches()
    {
        // A fresh key pair each run; its public half is handed to the service as SPKI PEM.
        using var key = RSA.Create(2048);
        using var service = new UpdateService(_handler);
        var installer = RandomNumberGenerator.GetBytes(300_000);
        var manifest = TestSigning.SignedManifest(key, "99.0.0", installer, "https://updates.example/DalneTra-99.0.0.exe");
        // Files holds a reference to this array, so later changes to installer change what the
        // handler serves.
        _handler.Files[manifest.Url] = installer;
        var progress = new ProgressRecorder();

        var path = await service.DownloadAndVerifyAsync(manifest, key.ExportSubjectPublicKeyInfoPem(), progress, default);

        Assert.Equal(installer, await File.ReadAllBytesAsync(path));
        // The path follows LOCALAPPDATA, which Ensure pointed at Root.
        Assert.StartsWith(Path.Combine(AppTestEnvironment.Root, "DalneTra", "updates"), path);
        // The last progress report is 1, meaning the download completed.
        Assert.Equal(1, progress.Values[^1]);

        // Flipping one bit makes the served bytes differ from the signed ones, so verification
        // must reject them.
        installer[0] ^= 1;
        await Assert.ThrowsAsync<InvalidDataException>(() => service.DownloadAndVerifyAsync(manifest, key.ExportSubjectPublicKeyInfoPem(), progress, default));
        // After the rejected download, no file remains at the earlier path.
        Assert.False(File.Exists(path));
    }

    private sealed class ProgressRecorder : IProgress<double>
    {
        public List<double> Values { get; } = [];

        public void Report(double value) => Values.Add(value);
    }

    private sealed class FeedHandler : HttpMessageHandler
    {
        public Dictionary<string, byte[]> Files { get; } = [];

        /// <summary>
        /// Keys must match the full absolute URI; any other request gets 404.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(Files.TryGetValue(request.RequestUri!.AbsoluteUri, out var body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }
}

public sealed class AttachmentPreviewServiceTests : StubServerTest
{
    public AttachmentPreviewServiceTests() => AppTestEnvironment.Ensure();

    [Fact]
    public async Task PreviewsAndSavesAnAttachmentIntoDownloads()
    {
        // The client knows only catchmail.io on the stub, so it cannot fall back to another
        // provider.
        using var client = new MailTmClient(null, Only(MailTmClient.CatchMail));
        var mailbox = await client.CreateMailboxAsync(TimeSpan.FromMinutes(10), default);
        // The delivered code mail carries one attachment, guide.txt, holding the six bytes
        // "manual".
        var detail = await client.GetMessageAsync(mailbox, DeliverCodeMail(mailbox.Address), default);
        var service = new AttachmentPreviewService(client);

        var preview = await service.DownloadAndPreviewAsync(mailbox, detail.Attachments[0], default);
        // A text attachment previews as its text, not as an image.
        Assert.Equal(("manual", false), (preview.Text, preview.IsImage));

        var downloads = Path.Combine(AppTestEnvironment.Root, "Downloads");
        // The first save keeps the plain name.
        Assert.Equal(Path.Combine(downloads, "guide.txt"), await service.SaveToDownloadsAsync(preview, "guide.txt", default));
        // A sender-chosen name cannot leave Downloads, and an existing file is kept.
        Assert.Equal(Path.Combine(downloads, "guide (2).txt"), await service.SaveToDownloadsAsync(preview, "../guide.txt", default));
        Assert.Equal("manual", await File.ReadAllTextAsync(Path.Combine(downloads, "guide (2).txt")));
    }
}
