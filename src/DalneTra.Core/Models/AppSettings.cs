/*
 * Defines plain data shapes. AppSettings holds user preferences with their defaults. LocalState
 * nests those settings beside mailbox sessions, history, caches and the set of notified message
 * IDs. UpdateManifest carries the fields that UpdateVerifier checks before it accepts a downloaded
 * update.
 */
namespace DalneTra.Core.Models;

public sealed class AppSettings
{
    public bool NotificationsEnabled { get; set; } = true;
    public bool NotificationSoundEnabled { get; set; } = true;
    public bool StartWithWindows { get; set; }
    public bool MinimizeToTray { get; set; } = true;
    public bool AutoUpdateEnabled { get; set; } = true;
    public bool KeepMailboxHistory { get; set; } = true;
    public bool CompactMode { get; set; }
    public AppTheme Theme { get; set; }
    /// <summary>
    /// Default is five seconds; nothing in this class bounds the value, so zero or negative values
    /// pass through unchecked.
    /// </summary>
    public int PollIntervalSeconds { get; set; } = 5;
    public int MailboxLifetimeMinutes { get; set; } = 60;
    public string GlobalHotkey { get; set; } = "Ctrl+Shift+C";
    public string UpdateFeedUrl { get; set; } = "https://updates.example/desktop/windows/latest.json";
}

public sealed class LocalState
{
    /// <summary>
    /// Defaults to 3 for newly created state; a loaded snapshot keeps whatever value it was
    /// serialized with.
    /// </summary>
    public int SchemaVersion { get; set; } = 3;
    public AppSettings Settings { get; set; } = new();
    public List<MailboxSession> Mailboxes { get; set; } = [];
    public string? SelectedMailboxId { get; set; }
    public string? SelectedMessageId { get; set; }
    public List<MailboxHistoryEntry> History { get; set; } = [];
    public Dictionary<string, List<MailMessageSummary>> CachedMessages { get; set; } = [];
    public Dictionary<string, Dictionary<string, List<string>>> CachedCodes { get; set; } = [];
    public HashSet<string> NotifiedMessageIds { get; set; } = [];
    public DateTimeOffset SavedAt { get; set; }
}

public sealed class UpdateManifest
{
    /// <summary>
    /// CreateSigningPayload throws for any value other than 2, so VerifyFile returns false for such
    /// a manifest.
    /// </summary>
    public int SignatureVersion { get; set; } = 2;
    public string Version { get; set; } = "";
    public string Url { get; set; } = "";
    /// <summary>
    /// Must be hex text decoding to exactly 32 bytes, in either letter case, or verification fails.
    /// </summary>
    public string Sha256 { get; set; } = "";
    /// <summary>
    /// Base64 text of the RSA-PSS signature over the payload that CreateSigningPayload builds.
    /// </summary>
    public string Signature { get; set; } = "";
    public bool Mandatory { get; set; }
    public string Notes { get; set; } = "";
}
