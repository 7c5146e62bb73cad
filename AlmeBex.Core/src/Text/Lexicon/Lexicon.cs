using AlmeBex.Core.Text.Segmentation;

namespace AlmeBex.Core.Text.Lexicon;

/// <summary>
/// One book's vocabulary against the pinyin index: which of the book's Han characters have a reading.
/// Built once per import from the pages' texts.
/// </summary>
public sealed class Lexicon
{
    private readonly HashSet<string> _unread = new(StringComparer.Ordinal);

    public Lexicon(IEnumerable<string?> texts, PinyinIndex pinyin)
    {
        Pinyin = pinyin;
        foreach (var text in texts)
        {
            foreach (var run in Scripts.HanRuns(text))
            {
                foreach (var (word, reading) in pinyin.Words(run))
                {
                    if (reading is null) _unread.Add(word);
                }
            }
        }
    }

    public PinyinIndex Pinyin { get; }

    /// <summary>True when every Han character of <paramref name="text"/> has a reading in the index.</summary>
    public bool HasReadingsFor(string? text)
    {
        foreach (var run in Scripts.HanRuns(text))
        {
            foreach (var (word, reading) in Pinyin.Words(run))
            {
                if (reading is null || _unread.Contains(word)) return false;
            }
        }
        return true;
    }
}
