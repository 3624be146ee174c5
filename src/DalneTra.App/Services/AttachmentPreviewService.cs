using System.Text;
using DalneTra.App.Models;
using DalneTra.Core.Models;
using DalneTra.Core.Services;

namespace DalneTra.App.Services;

public sealed class AttachmentPreviewService(MailTmClient client)
{
    private const int MaxPreviewChars = 64 * 1024;
    private static readonly string[] ImageTypes = ["image/png", "image/jpeg", "image/gif", "image/bmp", "image/webp"];
    private static readonly string[] TextTypes = ["application/json", "application/xml", "text/"];

    /// <summary>
    /// Downloads into AppDataPaths.Attachments; text is decoded as UTF-8 for the preview.
    /// </summary>
    public async Task<AttachmentPreview> DownloadAndPreviewAsync(MailboxSession session, MailAttachment attachment, CancellationToken cancellationToken)
    {
        var bytes = await client.DownloadAttachmentAsync(session, attachment, cancellationToken);
        Directory.CreateDirectory(AppDataPaths.Attachments);
        var path = Path.Combine(AppDataPaths.Attachments, SafeFileName(attachment.Id) + "-" + SafeFileName(attachment.Filename));
        await File.WriteAllBytesAsync(path, bytes, cancellationToken);

        var contentType = attachment.ContentType.ToLowerInvariant();
        var text = TextTypes.Any(contentType.StartsWith) ? Encoding.UTF8.GetString(bytes) : null;
        return new AttachmentPreview
        {
            Filename = attachment.Filename,
            ContentType = attachment.ContentType,
            FilePath = path,
            Size = bytes.Length,
            IsImage = ImageTypes.Any(contentType.StartsWith),
            Text = text?.Length > MaxPreviewChars ? text[..MaxPreviewChars] : text
        };
    }

    /// <summary>
    /// Copies the downloaded file into the user's Downloads folder and returns the new path; an
    /// existing file is kept and the copy gets a " (2)"-style name.
    /// </summary>
    public async Task<string> SaveToDownloadsAsync(AttachmentPreview preview, string filename, CancellationToken cancellationToken)
    {
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        Directory.CreateDirectory(downloads);
        var name = SafeFileName(filename);
        var target = Path.Combine(downloads, name);
        for (var number = 2; File.Exists(target); number++)
        {
            target = Path.Combine(downloads, $"{Path.GetFileNameWithoutExtension(name)} ({number}){Path.GetExtension(name)}");
        }

        await using var source = File.OpenRead(preview.FilePath);
        await using var destination = new FileStream(target, FileMode.CreateNew, FileAccess.Write);
        await source.CopyToAsync(destination, cancellationToken);
        return target;
    }

    /// <summary>
    /// The sender chooses attachment names, so folders and characters a file name cannot hold
    /// are dropped before the name touches the disk.
    /// </summary>
    private static string SafeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars().ToHashSet();
        var safe = new string(Path.GetFileName(name.Replace('\\', '/')).Select(character => invalid.Contains(character) ? '_' : character).ToArray()).Trim(' ', '.');
        return safe.Length == 0 ? "attachment" : safe;
    }
}
