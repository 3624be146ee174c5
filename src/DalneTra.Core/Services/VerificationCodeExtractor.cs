/*
 * Finds likely one-time codes and links in a mail message. Subject, text and HTML are stripped of
 * scripts and tags, entity-decoded and whitespace-collapsed, then scanned by three patterns. Each
 * hit is scored from nearby keywords and its length, and the three best values are returned.
 * ToPlainText and ExtractLinks reuse the same normalization and regexes separately.
 */
using System.Net;
using System.Text.RegularExpressions;
using DalneTra.Core.Models;

namespace DalneTra.Core.Services;

public static partial class VerificationCodeExtractor
{
    public static IReadOnlyList<string> Extract(MailMessageDetail message)
    {
        var candidates = ExtractCandidates($"{message.Subject}\n{message.Text}\n{string.Join(' ', message.Html)}");
        // Codes the message itself reports get a floor score of 9, above the pattern maximum of 7,
        // so they rank first.
        foreach (var verification in message.Verifications.Where(x => !string.IsNullOrWhiteSpace(x)))
            candidates[verification.Trim()] = Math.Max(9, candidates.GetValueOrDefault(verification.Trim()));

        return Rank(candidates);
    }

    /// <summary>
    /// Null text is treated as empty and yields an empty list.
    /// </summary>
    public static IReadOnlyList<string> ExtractFromText(string? text) =>
        Rank(ExtractCandidates(text ?? ""));

    private static Dictionary<string, int> ExtractCandidates(string source)
    {
        source = Normalize(source);
        var candidates = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var pattern in Patterns())
        {
            foreach (Match match in pattern.Matches(source))
            {
                // Separators are removed, so "123 456" from the grouped pattern and "123456" from
                // the digit pattern merge under one key.
                var value = match.Value.Replace(" ", "").Replace("-", "");
                // The context window spans up to 60 characters before the match, the match itself,
                // and up to 60 after, clamped to the string bounds.
                var from = Math.Max(0, match.Index - 60);
                var length = Math.Min(source.Length - from, match.Length + 120);
                var context = source.Substring(from, length);
                var keyword = KeywordRegex().IsMatch(context);
                // Four-digit values starting 19 or 20 and any value containing letters are dropped
                // unless a keyword appears nearby.
                if ((YearRegex().IsMatch(value) || value.Any(char.IsLetter)) && !keyword) continue;
                // For example, "code 482913" scores 4 + 2 + 1 = 7, while a bare "12345" scores 1.
                // Max keeps the best score across patterns.
                candidates[value] = Math.Max(candidates.GetValueOrDefault(value), (keyword ? 4 : 0) + (value.Length == 6 ? 2 : 0) + (value.Length is >= 4 and <= 8 ? 1 : 0));
            }
        }

        return candidates;
    }

    /// <summary>
    /// Ties are broken alphabetically by value, and at most three codes are returned.
    /// </summary>
    private static IReadOnlyList<string> Rank(Dictionary<string, int> candidates) => candidates
        .OrderByDescending(x => x.Value).ThenBy(x => x.Key)
        .Take(3).Select(x => x.Key).ToArray();

    public static string ToPlainText(MailMessageDetail message)
    {
        // Normalize collapses newlines as well, so the result is always a single line.
        if (!string.IsNullOrWhiteSpace(message.Text)) return Normalize(message.Text);
        return Normalize(string.Join(Environment.NewLine, message.Html));
    }

    public static IReadOnlyList<Uri> ExtractLinks(MailMessageDetail message)
    {
        // The subject is excluded and tags are left in place, so href values are still found. A
        // closing quote after a URL is removed by the TrimEnd below.
        var source = message.Text + "\n" + string.Join(' ', message.Html);
        // Entities are decoded first so "&amp;" in query strings becomes "&" before parsing;
        // trailing punctuation is trimmed, and only the first 12 distinct http(s) links are kept.
        return LinkRegex().Matches(WebUtility.HtmlDecode(source))
            .Select(match => match.Value.TrimEnd('.', ',', ';', ')', ']', '}', '\'', '"'))
            .Select(value => Uri.TryCreate(value, UriKind.Absolute, out var uri) ? uri : null)
            .Where(uri => uri is { Scheme: "http" or "https" })
            .Cast<Uri>()
            .DistinctBy(uri => uri.AbsoluteUri)
            .Take(12)
            .ToArray();
    }

    private static string Normalize(string value)
    {
        // Script and style blocks go first so their bodies are not kept as text. Decoding after
        // tag removal keeps encoded "&lt;" text from being stripped as a tag.
        var withoutScripts = ScriptRegex().Replace(value, " ");
        var withoutTags = HtmlRegex().Replace(withoutScripts, " ");
        return WhitespaceRegex().Replace(WebUtility.HtmlDecode(withoutTags), " ").Trim();
    }

    private static IEnumerable<Regex> Patterns()
    {
        yield return GroupedDigitsRegex();
        yield return DigitsRegex();
        yield return AlphaNumericRegex();
    }

    /// <summary>
    /// Keywords match anywhere as substrings, case-insensitively.
    /// </summary>
    [GeneratedRegex("код|парол|подтверж|провер|однораз|code|otp|pin|verify|verification|security", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex KeywordRegex();
    [GeneratedRegex(@"^(?:19|20)\d{2}$")]
    private static partial Regex YearRegex();
    /// <summary>
    /// The lookarounds stop a match from starting or ending inside a longer digit run.
    /// </summary>
    [GeneratedRegex(@"(?<!\d)\d{3}[ -]\d{3}(?!\d)")]
    private static partial Regex GroupedDigitsRegex();
    [GeneratedRegex(@"(?<!\d)\d{4,8}(?!\d)")]
    private static partial Regex DigitsRegex();
    /// <summary>
    /// Matches uppercase only, 6 to 8 characters, containing at least one digit.
    /// </summary>
    [GeneratedRegex(@"\b(?=[A-Z0-9]{6,8}\b)(?=[A-Z0-9]*\d)[A-Z0-9]{6,8}\b")]
    private static partial Regex AlphaNumericRegex();
    [GeneratedRegex(@"https?://[^\s<>]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex LinkRegex();
    /// <summary>
    /// The backreference makes the closing tag name match the opening one, and the lazy body stops
    /// at the first such closing tag.
    /// </summary>
    [GeneratedRegex(@"<(script|style)[\s\S]*?</\1>", RegexOptions.IgnoreCase)]
    private static partial Regex ScriptRegex();
    [GeneratedRegex(@"<[^>]+>")]
    private static partial Regex HtmlRegex();
    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();
}
