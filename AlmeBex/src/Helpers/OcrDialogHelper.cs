using System.Text.RegularExpressions;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using AlmeBex.Services;
using AlmeBex.Services.Editing;

namespace AlmeBex.Helpers;

/// <summary>
/// Reading page photos with the user's go-ahead: each asks in a dialog, then runs the OCR (the
/// cloud's list modes for character and spelling lists, else the picked engine) and returns the
/// text; null when the user cancels.
/// </summary>
public static partial class OcrDialogHelper
{
    private static readonly char[] ListSeparators = [' ', '\t', '\r', '\n', ',', '，', '、', ';', '；'];

    /// <summary>Reads a page's text; the reuse button, when named, returns the quick-scan text instead.</summary>
    public static async Task<string?> RunOcrWithDialogAsync(EditorAppContext app, byte[] image, string? customReuseLabel = null,
        string? customReuseSummary = null, string? customRegenerateLabel = null)
    {
        var choice = await AskAsync(app, "Read the page", customReuseSummary ?? "Read the text off this page's photo?",
            customRegenerateLabel ?? Booki18n.Label_GenerateOcr, customReuseLabel);
        if (choice == ContentDialogResult.Secondary) return app.CasualText;
        if (choice != ContentDialogResult.Primary || image.Length == 0) return null;
        return await ReadPageAsync(app.OcrRouter, image);
    }

    /// <summary>Reads a page photo's text with the picked engine, asking nothing.</summary>
    public static async Task<string> ReadPageAsync(IOcrRouter ocrRouter, byte[] image)
    {
        var result = await ocrRouter.RecognizeWithProviderAsync(image, "zh");
        if (result.Provider is null) throw new InvalidOperationException("No text recognition is available.");
        return result.Text;
    }

    /// <summary>Reads a photo of a grid of characters; one entry a character or word.</summary>
    public static async Task<IReadOnlyList<string>?> RunCharacterListOcrWithDialogAsync(EditorAppContext app, byte[] image)
    {
        if (await AskAsync(app, "Scan the character list", "Read the characters off this page's photo?", "Scan", null)
            != ContentDialogResult.Primary) return null;
        var text = await ReadListAsync(app, image, spellingList: false);
        return text.Split(ListSeparators, StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>Reads a photo of a spelling list; one entry a row.</summary>
    public static async Task<IReadOnlyList<string>?> RunSpellingListOcrWithDialogAsync(EditorAppContext app, byte[] image)
    {
        if (await AskAsync(app, "Scan the spelling list", "Read the spelling rows off this page's photo?", "Scan", null)
            != ContentDialogResult.Primary) return null;
        var text = await ReadListAsync(app, image, spellingList: true);
        return text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// Tidies read text (spaces OCR leaves between Chinese characters, stray blank lines, line-end
    /// spaces) and shows the result; returns it when the user takes it.
    /// </summary>
    public static async Task<string?> RunAiRefinementAsync(EditorAppContext app, string? text, string? tags)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var lines = text.Replace("\r\n", "\n").Split('\n').Select(l => HanGap().Replace(l.Trim(), ""));
        var refined = MultipleBlankLines().Replace(string.Join("\n", lines), "\n\n").Trim();
        var preview = new ScrollViewer { Content = new TextBlock { Text = refined, TextWrapping = TextWrapping.Wrap }, MaxHeight = 400 };
        return await AskAsync(app, string.IsNullOrEmpty(tags) ? "Tidied text" : $"Tidied text ({tags})", preview, "Use it", null)
            == ContentDialogResult.Primary ? refined : null;
    }

    /// <summary>The entries of a typed character list: split at its separators, or one a character when it has none.</summary>
    public static IEnumerable<string> AddCommas(string chars) =>
        chars.IndexOfAny(ListSeparators) >= 0
            ? chars.Split(ListSeparators, StringSplitOptions.RemoveEmptyEntries)
            : chars.EnumerateRunes().Select(r => r.ToString());

    private static async Task<string> ReadListAsync(EditorAppContext app, byte[] image, bool spellingList)
    {
        if (image.Length == 0) throw new InvalidOperationException("The page's photo is empty.");
        if (app.CloudOcr.IsConfigured
            && await app.CloudOcr.RecognizeAsync(image, null, "zh", listGrid: !spellingList, spellingList, CancellationToken.None) is { } read)
            return read.Text;
        return await ReadPageAsync(app.OcrRouter, image);
    }

    private static async Task<ContentDialogResult> AskAsync(EditorAppContext app, string title, object content, string primary, string? secondary)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = content,
            PrimaryButtonText = primary,
            CloseButtonText = "Cancel",
            XamlRoot = app.XamlRoot ?? throw new InvalidOperationException("The editor's window isn't open."),
        };
        if (secondary is not null) dialog.SecondaryButtonText = secondary;
        return await dialog.ShowAsync();
    }

    [GeneratedRegex(@"(?<=[\u3400-\u9fff])[ \t]+(?=[\u3400-\u9fff])")]
    private static partial Regex HanGap();

    [GeneratedRegex(@"\n{3,}")]
    private static partial Regex MultipleBlankLines();
}
