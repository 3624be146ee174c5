/*
 * Describes one mailbox session with its token and lifetime. The three JsonIgnore properties are
 * computed on every read from the stored fields and are never serialized.
 */
using System.Text.Json.Serialization;

namespace DalneTra.Core.Models;

public sealed class MailboxSession
{
    /// <summary>
    /// A new GUID in "N" format, which is 32 hex digits without hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string ProviderId { get; set; } = "mail.tm";
    public string AccountId { get; set; } = "";
    public string Address { get; set; } = "";
    public string Token { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset LastUsedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset ExpiresAt { get; set; }
    public bool IsPinned { get; set; }
    public string Label { get; set; } = "";
    [JsonIgnore] public string DisplayName => string.IsNullOrWhiteSpace(Label) ? Address : Label;
    /// <summary>
    /// A pinned session never counts as expired, whatever ExpiresAt holds.
    /// </summary>
    [JsonIgnore] public bool IsExpired => !IsPinned && ExpiresAt <= DateTimeOffset.UtcNow;
    /// <summary>
    /// Pinned sessions return InfiniteTimeSpan, which is -1 ms. An unpinned session whose ExpiresAt
    /// is already past yields a negative span.
    /// </summary>
    [JsonIgnore] public TimeSpan RemainingLifetime => IsPinned ? Timeout.InfiniteTimeSpan : ExpiresAt - DateTimeOffset.UtcNow;
}
