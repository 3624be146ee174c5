namespace DalneTra.Core.Models;

public sealed class MailAddress
{
    public MailAddress(string? displayName, string? address)
    {
        DisplayName = displayName ?? "";
        Address = address ?? "";
    }

    public string DisplayName { get; }
    public string Address { get; }
}

public class MailMessageSummary
{
    public string Id { get; set; } = "";
    public string AccountId { get; set; } = "";
    public MailAddress From { get; set; } = new("", "");
    public List<MailAddress> To { get; set; } = [];
    public string Subject { get; set; } = "";
    public string Intro { get; set; } = "";
    public bool Seen { get; set; }
    public bool HasAttachments { get; set; }
    public long Size { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}

public sealed class MailMessageDetail : MailMessageSummary
{
    public string Text { get; set; } = "";
    /// <summary>
    /// mail.tm sends the HTML body as an array of parts.
    /// </summary>
    public List<string> Html { get; set; } = [];
    public List<string> Verifications { get; set; } = [];
    public List<MailAttachment> Attachments { get; set; } = [];
}

public sealed class MailAttachment
{
    public string Id { get; set; } = "";
    public string Filename { get; set; } = "";
    public string ContentType { get; set; } = "";
    public long Size { get; set; }
    /// <summary>
    /// Relative to the provider's API base, e.g. /messages/{id}/attachment/{attachmentId}.
    /// </summary>
    public string DownloadUrl { get; set; } = "";
}

public sealed class MailboxHistoryEntry
{
    public string Address { get; set; } = "";
    public string Label { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset RemovedAt { get; set; }
    public int MessagesReceived { get; set; }
}

public enum AppTheme
{
    System,
    Light,
    Dark
}

public enum MessageFilter
{
    All,
    Unread,
    WithCode,
    WithAttachments
}
