/*
 * Immutable record bundling four strings, compared by value rather than reference.
 */
namespace DalneTra.App.Services;

public sealed record NotificationAction(string Action, string MailboxId, string MessageId, string Code);
