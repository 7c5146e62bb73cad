using System.Text.Json;

namespace AlmeBex.Core.Oral;

/// <summary>
/// The model's reply to the child: Say (Japanese) is spoken, English and Gloss are
/// giver-facing only, Done asks for the marking summary. Structured is
/// whether a valid <c>&lt;zr_oral&gt;</c> envelope was found.
/// </summary>
public sealed record OralReply(
    string Say,
    string English,
    string Gloss,
    bool Done,
    bool Structured);

/// <summary>
/// Parses an oral-exchange reply.
/// </summary>
public static class OralReplyParser
{
    /// <summary>
    /// Singleline lets the JSON span lines, and the lazy capture still reaches a nested object's
    /// last brace because it must be followed by the closing tag. Matching longer than two seconds
    /// throws.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Envelope = new(
        @"<zr_oral>\s*(?<json>\{.*?\})\s*</zr_oral>",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline,
        TimeSpan.FromSeconds(2));

    /// <summary>
    /// Matches opening and closing tags with attributes or stray spaces, such as "&lt;/
    /// zr_oral&gt;"; the word boundary skips names like "zr_oral2".
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex EnvelopeTag =
        new(@"</?\s*zr_oral\b[^>]*>", System.Text.RegularExpressions.RegexOptions.IgnoreCase,
            TimeSpan.FromSeconds(2));

    /// <summary>Appends one reply line to the text being built.</summary>
    private static void AttachLine(System.Text.StringBuilder sb, string line)
    {
        if (line.StartsWith("Say:", StringComparison.OrdinalIgnoreCase))
        {
            // 4 is the length of "Say:" and "Sys:"; "say:  hello " appends "hello".
            var said = line[4..].Trim();
            if (said.Length > 0)
            {
                sb.Append(said);
            }
        }
        else if (line.StartsWith("Sys:", StringComparison.OrdinalIgnoreCase))
        {
            sb.Append(line[4..].Trim());
        }
        else
        {
            // Other lines are appended untrimmed and with no separator.
            sb.Append(line);
        }
    }
}
