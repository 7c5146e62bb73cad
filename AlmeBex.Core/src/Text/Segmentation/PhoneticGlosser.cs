using System.Text;
using System.Text.RegularExpressions;
using AlmeBex.Core.Text.Lexicon;

namespace AlmeBex.Core.Text.Segmentation;

/// <summary>
/// The readings of one import's words, looked up once and kept: a word glossed on one page reads the
/// same on the next.
/// </summary>
public sealed class PhoneticGlossAtlas
{
    private readonly Dictionary<string, string?> _readings = new(StringComparer.Ordinal);

    public PhoneticGlossAtlas(IPinyinService pinyin) => Index = PinyinIndex.FromService(pinyin);

    public PinyinIndex Index { get; }

    /// <summary>The words of a Han run with their readings (null where the index has none).</summary>
    public IEnumerable<(string Word, string? Reading)> Words(string hanRun)
    {
        foreach (var (word, reading) in Index.Words(hanRun))
        {
            _readings.TryAdd(word, reading);
            yield return (word, _readings[word]);
        }
    }
}

/// <summary>
/// Adds a phonetic aid (pinyin) to Chinese text: each word the index can read is followed by its
/// reading in brackets, e.g. 你好(nǐ hǎo). Text in other languages is left as it is.
/// </summary>
public static partial class PhoneticGlosser
{
    public static bool IsChinese(string? language) =>
        language is not null && (language.Equals("zh", StringComparison.OrdinalIgnoreCase)
            || language.StartsWith("zh-", StringComparison.OrdinalIgnoreCase)
            || language.Equals("cmn", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The distinct words of the texts that the built-in index can gloss, in first-seen order; null
    /// when the texts aren't Chinese, the reader's language is Chinese too (no aid needed), or the
    /// index has no readings.
    /// </summary>
    public static Task<IReadOnlyList<string>?> WordsAsync(string[] texts, string language, string readerLanguage,
        IPinyinService pinyin, CancellationToken ct)
    {
        if (!IsChinese(language) || IsChinese(readerLanguage)) return Task.FromResult<IReadOnlyList<string>?>(null);
        var index = PinyinIndex.FromService(pinyin);
        if (index.IsEmpty) return Task.FromResult<IReadOnlyList<string>?>(null);
        var words = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var text in texts)
        {
            ct.ThrowIfCancellationRequested();
            foreach (var run in Scripts.HanRuns(text))
            {
                foreach (var (word, reading) in index.Words(run))
                {
                    if (reading is not null && seen.Add(word)) words.Add(word);
                }
            }
        }
        return Task.FromResult<IReadOnlyList<string>?>(words.Count == 0 ? null : words);
    }

    /// <summary>
    /// The text with each readable word followed by its reading. With <paramref name="builtInWords"/>
    /// given, only those words are glossed. <paramref name="glossed"/> is how many words got a reading.
    /// </summary>
    public static string? WithAid(string? text, string? language, IPinyinService pinyin, PhoneticGlossAtlas atlas,
        IReadOnlySet<string>? builtInWords, out int glossed)
    {
        glossed = 0;
        if (string.IsNullOrEmpty(text) || !IsChinese(language) || !pinyin.IsAvailable || atlas.Index.IsEmpty) return text;
        var result = new StringBuilder(text.Length * 2);
        var last = 0;
        foreach (Match run in HanRun().Matches(text))
        {
            result.Append(text, last, run.Index - last);
            foreach (var (word, reading) in atlas.Words(run.Value))
            {
                result.Append(word);
                if (reading is null || (builtInWords is not null && !builtInWords.Contains(word))) continue;
                result.Append('(').Append(reading).Append(')');
                glossed++;
            }
            last = run.Index + run.Length;
        }
        result.Append(text, last, text.Length - last);
        return result.ToString();
    }

    /// <summary>True when the text already prints a phonetic aid: Han characters beside tone-marked pinyin.</summary>
    public static bool HasPrintedAid(string? text) =>
        Scripts.HasHan(text) && ToneMarkedSyllable().IsMatch(text!);

    [GeneratedRegex(@"[\u3400-\u4DBF\u4E00-\u9FFF\uF900-\uFAFF]+|(?:[\uD840-\uD8BF][\uDC00-\uDFFF])+")]
    private static partial Regex HanRun();

    [GeneratedRegex(@"\b[a-zü]*[āáǎàēéěèīíǐìōóǒòūúǔùǖǘǚǜ][a-zü]*\b", RegexOptions.IgnoreCase)]
    private static partial Regex ToneMarkedSyllable();
}
