using DalneTra.Core.Models;

namespace DalneTra.App.ViewModels;

/// <summary>
/// View model wrapper for an email attachment.
/// </summary>
public sealed class AttachmentItemViewModel
{
    /// <summary>Initializes a new instance with the given attachment.</summary>
    public AttachmentItemViewModel(MailAttachment attachment)
    {
        Attachment = attachment;
    }

    public MailAttachment Attachment { get; }

    /// <summary>
    /// These forward to the wrapped attachment on every read and raise no change notifications, so
    /// bindings show only the values present at binding time.
    /// </summary>
    public string Id => Attachment.Id;
    public string Filename => Attachment.Filename;
    public string ContentType => Attachment.ContentType;
    public long Size => Attachment.Size;
}
