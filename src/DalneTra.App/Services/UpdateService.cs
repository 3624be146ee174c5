using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using DalneTra.Core.Models;
using DalneTra.Core.Services;

namespace DalneTra.App.Services;

public sealed record UpdateCheckResult(bool IsAvailable, UpdateManifest? Manifest, string Message);

/// <param name="handler">The HTTP handler to send through; null for the system's.</param>
public sealed class UpdateService(HttpMessageHandler? handler = null) : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);

    public static Version CurrentVersion => typeof(UpdateService).Assembly.GetName().Version ?? new Version(0, 0);

    /// <summary>
    /// Never throws for a feed that cannot be read; the message says what happened.
    /// </summary>
    public async Task<UpdateCheckResult> CheckAsync(string feedUrl, CancellationToken cancellationToken)
    {
        try
        {
            var manifest = await _http.GetFromJsonAsync<UpdateManifest>(feedUrl, Json, cancellationToken)
                ?? throw new InvalidDataException("Пустой ответ сервера обновлений.");
            return UpdateVerifier.IsNewer(manifest.Version, CurrentVersion)
                ? new UpdateCheckResult(true, manifest, "Доступна версия " + manifest.Version)
                : new UpdateCheckResult(false, null, "Установлена последняя версия " + CurrentVersion.ToString(3));
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException or InvalidDataException or InvalidOperationException
            && !cancellationToken.IsCancellationRequested)
        {
            return new UpdateCheckResult(false, null, "Не удалось проверить обновления: " + exception.Message);
        }
    }

    /// <summary>
    /// Downloads into AppDataPaths.Updates reporting progress from 0 to 1; returns the path only
    /// when UpdateVerifier.VerifyFile passes, else deletes the file and throws.
    /// </summary>
    public async Task<string> DownloadAndVerifyAsync(UpdateManifest manifest, string publicKeyPem, IProgress<double> progress, CancellationToken cancellationToken)
    {
        var url = new Uri(manifest.Url);
        Directory.CreateDirectory(AppDataPaths.Updates);
        var name = Path.GetFileName(url.LocalPath);
        var path = Path.Combine(AppDataPaths.Updates, string.IsNullOrWhiteSpace(name) ? "DalneTra-Setup.exe" : name);

        using (var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
        {
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength;
            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using var target = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                received += read;
                if (total > 0)
                {
                    progress.Report((double)received / total.Value);
                }
            }
        }

        if (!UpdateVerifier.VerifyFile(path, manifest, publicKeyPem))
        {
            File.Delete(path);
            throw new InvalidDataException("Подпись обновления не прошла проверку, файл удалён.");
        }
        progress.Report(1);
        return path;
    }

    public static void LaunchInstaller(string path)
    {
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    public void Dispose()
    {
        _http.Dispose();
    }
}
