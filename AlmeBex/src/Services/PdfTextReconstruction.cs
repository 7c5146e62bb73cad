using System.Text;
using AlmeBex.Core.Text.Segmentation;
using LexiconIndex = AlmeBex.Core.Text.Lexicon.Lexicon;

namespace AlmeBex.Services;

/// <summary>
/// Decides, page by page, whether a PDF's own text layer can stand as the clean text or the page goes
/// to AI cleaning. A layer is trusted when it is essentially clean: no Latin words, no emoji, no
/// upside-down text and no unreadable characters.
/// </summary>
public static class PdfTextReconstruction
{
    /// <summary>Letters that appear when Latin text is printed upside down.</summary>
    private const string UpsideDownLetters = "ɐɔǝɟƃɥᴉɾʞɯɹʇʌʍʎ∀ƆƎℲ⅁ſꞰ⅂ꟽԀꞱꓕ∩ΛM⅄";

    /// <summary>
    /// The numbers of the pages whose text layer isn't trusted (see the class summary); with
    /// <paramref name="requirePinyinIndex"/>, also the pages with a Han character the index can't read.
    /// </summary>
    public static IReadOnlySet<int> RoutablePageNumbers(
        IReadOnlyList<(int PageNumber, string? ExtractedText)> textPages, LexiconIndex lexicon, bool requirePinyinIndex)
    {
        var routable = new HashSet<int>();
        foreach (var (number, text) in textPages)
        {
            if (Scripts.LatinWords(text).Any()
                || Scripts.HasEmoji(text)
                || HasSubstantialUpsideDown(text)
                || (text ?? "").EnumerateRunes().Any(r => r == Rune.ReplacementChar || Rune.GetUnicodeCategory(r) == System.Globalization.UnicodeCategory.PrivateUse)
                || (requirePinyinIndex && !lexicon.HasReadingsFor(text)))
            {
                routable.Add(number);
            }
        }
        return routable;
    }

    /// <summary>
    /// The pages that go to AI cleaning: those the routing named, and those printing a phonetic aid of
    /// their own, which a text layer never lines up with the characters it reads.
    /// </summary>
    public static List<ImportedPage> EnsureUnadaptedRepurposePages(
        IReadOnlyList<ImportedPage> pages, IReadOnlySet<int> routable, TextReconstructionPolicy policy) =>
        pages.Where(p => routable.Contains(p.PageNumber) || p.PhoneticAidPage).ToList();

    /// <summary>The pages whose text layer is in <paramref name="textPages"/>, matched by page number, in page order.</summary>
    public static List<ImportedPage> ApplyToImportedPages(
        IReadOnlyList<ImportedPage> pages, IReadOnlyList<(int PageNumber, string? ExtractedText)> textPages, LexiconIndex lexicon)
    {
        var numbers = textPages.Select(t => t.PageNumber).ToHashSet();
        return pages.Where(p => numbers.Contains(p.PageNumber)).ToList();
    }

    /// <summary>At least five upside-down letters, and at least a fifth of the text's letters.</summary>
    public static bool HasSubstantialUpsideDown(string? text)
    {
        var letters = 0;
        var flipped = 0;
        foreach (var r in (text ?? "").EnumerateRunes())
        {
            if (!Rune.IsLetter(r) && !UpsideDownLetters.Contains(r.ToString(), StringComparison.Ordinal)) continue;
            letters++;
            if (UpsideDownLetters.Contains(r.ToString(), StringComparison.Ordinal)) flipped++;
        }
        return flipped >= 5 && flipped * 5 >= letters;
    }
}
