/*
 * Checks how VerificationCodeExtractor ranks code candidates from the subject, text, HTML and a
 * message's listed verifications. It also covers collecting HTTP links and turning a message into
 * plain text.
 */
using DalneTra.Core.Models;
using DalneTra.Core.Services;

namespace DalneTra.Tests;

public sealed class VerificationCodeExtractorTests
{
    [Fact]
    public void FindsTheCodeInAVerificationMail()
    {
        var message = new MailMessageDetail
        {
            Subject = "Подтверждение входа",
            Text = "",
            Html = ["<p>Ваш код: <b>482 913</b></p><p>Заказ 7731</p>"]
        };

        // The space inside 482 913 is joined, and the order number is kept but ranked after it.
        Assert.Equal(["482913", "7731"], VerificationCodeExtractor.Extract(message));
    }

    [Fact]
    public void ScoresKeywordsLengthAndVerifications()
    {
        // Far from any keyword: six digits (3) beat four digits (1); a year and a lettered value
        // are dropped.
        Assert.Equal(["123456", "5555"], VerificationCodeExtractor.ExtractFromText("Order 5555 shipped 2024, ref AB12CD34, total 123456"));
        // Near a keyword the year and the lettered value count too (4 + 1).
        Assert.Equal(["2024", "AB12CD34"], VerificationCodeExtractor.ExtractFromText("code 2024 AB12CD34"));

        var message = new MailMessageDetail
        {
            Subject = "Hi",
            Text = "Use 111111 or 222222 or 333333 or 444444",
            Verifications = ["  ZZ-TOP  ", ""]
        };
        // Listed verifications are trimmed, empty ones are dropped, and the rest come first. The
        // result holds three entries, so only two of the four text codes follow.
        var codes = VerificationCodeExtractor.Extract(message);
        Assert.Equal(3, codes.Count);
        Assert.Equal("ZZ-TOP", codes[0]);
        Assert.Equal(["111111", "222222"], codes.Skip(1));
    }

    [Fact]
    public void ExtractsDistinctHttpLinks()
    {
        var links = Enumerable.Range(0, 14).Select(i => $"https://site.example/{i}");
        var message = new MailMessageDetail
        {
            Text = "Open https://site.example/a?x=1&amp;y=2). ftp://files.example/f or mailto:x@y.example",
            Html = ["<a href=\"https://site.example/a?x=1&y=2\">again</a> " + string.Join(' ', links)]
        };

        // The repeated site/a link appears once, because &amp; is decoded and the trailing ")." is
        // stripped; ftp and mailto links are dropped. Links 0 to 10 then fill the other eleven of
        // the twelve slots.
        var result = VerificationCodeExtractor.ExtractLinks(message).Select(uri => uri.AbsoluteUri).ToArray();

        Assert.Equal(12, result.Length);
        Assert.Equal("https://site.example/a?x=1&y=2", result[0]);
        Assert.Equal("https://site.example/10", result[^1]);
    }

    [Fact]
    public void PlainTextDropsScriptsAndPrefersText()
    {
        var htmlOnly = new MailMessageDetail { Html = ["<style>p{}</style><p>Hello&nbsp;<i>world</i></p><script>alert(1)</script>"] };
        // Style and script contents vanish, &nbsp; becomes a space and tags are removed.
        Assert.Equal("Hello world", VerificationCodeExtractor.ToPlainText(htmlOnly));

        var both = new MailMessageDetail { Text = " plain\n\n text ", Html = ["<p>html</p>"] };
        // Non-empty Text wins over Html, and its runs of whitespace collapse to single spaces with
        // the ends trimmed.
        Assert.Equal("plain text", VerificationCodeExtractor.ToPlainText(both));
    }
}
