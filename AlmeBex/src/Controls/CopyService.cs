/*
 * Copies text to the clipboard; for markdown a regular expression first removes heading hashes,
 * bold and italic marks and backticks.
 */
using System.Text.RegularExpressions;
using Windows.ApplicationModel.DataTransfer;

namespace AlmeBex.Core.Services;

/// <summary>Puts text on the clipboard; markdown source goes on as plain text.</summary>
public static class CopyService
{
    /// <summary>
    /// For example, "# **Note** `x`" becomes "Note x", while the underscore in snake_case stays.
    /// </summary>
    private static readonly Regex MarkdownMarks = new(@"^#+\s+|\*\*|__|(?<!\w)[*_](?=\S)|(?<=\S)[*_](?!\w)|`", RegexOptions.Multiline | RegexOptions.Compiled);

    public static Task CopyTextAsync(string? text, bool isMarkdown)
    {
        var package = new DataPackage();
        package.SetText(isMarkdown ? MarkdownMarks.Replace(text ?? string.Empty, string.Empty) : text ?? string.Empty);
        Clipboard.SetContent(package);
        return Task.CompletedTask;
    }
}
