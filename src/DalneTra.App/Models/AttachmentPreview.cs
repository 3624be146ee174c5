namespace DalneTra.App.Models;

/// <summary>
/// A downloaded attachment: FilePath is the copy under AppDataPaths.Attachments; Text is set for
/// text attachments and IsImage for the image formats the window can show.
/// </summary>
public sealed class AttachmentPreview
{
    public required string Filename { get; init; }
    public required string ContentType { get; init; }
    public required string FilePath { get; init; }
    public long Size { get; init; }
    public bool IsImage { get; init; }
    public string? Text { get; init; }
}
