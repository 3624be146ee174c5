/*
 * Runs MessageSearch.Apply over three fixed summaries and compares the returned IDs in order. The
 * cases cover newest-first sorting, the unread, attachment and code filters, and case-insensitive
 * text search, including Cyrillic.
 */
using DalneTra.Core.Models;
using DalneTra.Core.Services;

namespace DalneTra.Tests;

public sealed class MessageSearchTests
{
    /// <summary>
    /// The array order is old, new, mid, while CreatedAt runs old, mid, new, so a newest-first
    /// result proves sorting by time. Only old is Seen and only new has attachments.
    /// </summary>
    private static readonly MailMessageSummary[] Messages =
    [
        new() { Id = "old", Subject = "Welcome", Intro = "hello", Seen = true, From = new MailAddress("Магазин", "news@shop.example"), CreatedAt = DateTimeOffset.UnixEpoch },
        new() { Id = "new", Subject = "Ваш код", Intro = "482913", HasAttachments = true, From = new MailAddress("Bank", "otp@bank.example"), CreatedAt = DateTimeOffset.UnixEpoch.AddHours(2) },
        new() { Id = "mid", Subject = "Invoice", Intro = "see attached", From = new MailAddress("", "billing@shop.example"), CreatedAt = DateTimeOffset.UnixEpoch.AddHours(1) }
    ];

    private static string[] Ids(MessageFilter filter, string? query = null, ISet<string>? codes = null) =>
        MessageSearch.Apply(Messages, query, filter, codes).Select(message => message.Id).ToArray();

    [Fact]
    public void AllIsNewestFirst()
    {
        Assert.Equal(["new", "mid", "old"], Ids(MessageFilter.All, "  "));
    }

    [Fact]
    public void FiltersSelectByFlagAndCodeSet()
    {
        Assert.Equal(["new", "mid"], Ids(MessageFilter.Unread));
        Assert.Equal(["new"], Ids(MessageFilter.WithAttachments));
        // WithCode keeps a message only if its ID is in the given set, so with no set it matches
        // nothing.
        Assert.Empty(Ids(MessageFilter.WithCode));
        Assert.Equal(["mid"], Ids(MessageFilter.WithCode, codes: new HashSet<string> { "mid" }));
    }

    [Fact]
    public void QueryMatchesSubjectIntroAndSenderAndCombinesWithFilter()
    {
        Assert.Equal(["new"], Ids(MessageFilter.All, "ВАШ"));
        Assert.Equal(["mid"], Ids(MessageFilter.All, "attached"));
        // The query is trimmed and also matched against the sender's name.
        Assert.Equal(["old"], Ids(MessageFilter.All, " МАГАЗИН "));
        Assert.Equal(["mid", "old"], Ids(MessageFilter.All, "SHOP.example"));
        Assert.Equal(["mid"], Ids(MessageFilter.Unread, "shop.example"));
    }
}
