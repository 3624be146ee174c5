/*
 * Narrows a message list by category and by a free-text query, then returns the survivors newest
 * first as an array.
 */
using DalneTra.Core.Models;

namespace DalneTra.Core.Services;

public static class MessageSearch
{
    public static IReadOnlyList<MailMessageSummary> Apply(IEnumerable<MailMessageSummary> messages, string? query, MessageFilter filter, ISet<string>? messageIdsWithCodes = null)
    {
        // A null or whitespace-only query disables text matching, so only the category filter
        // applies.
        var normalized = query?.Trim();
        return messages
            .Where(message => filter switch
            {
                MessageFilter.Unread => !message.Seen,
                MessageFilter.WithAttachments => message.HasAttachments,
                MessageFilter.WithCode => messageIdsWithCodes?.Contains(message.Id) == true,
                _ => true
            })
            .Where(message => string.IsNullOrWhiteSpace(normalized)
                || message.Subject.Contains(normalized, StringComparison.CurrentCultureIgnoreCase)
                || message.Intro.Contains(normalized, StringComparison.CurrentCultureIgnoreCase)
                || message.From.DisplayName.Contains(normalized, StringComparison.CurrentCultureIgnoreCase)
                || message.From.Address.Contains(normalized, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(message => message.CreatedAt)
            .ToArray();
    }
}
