using System.IO.Compression;

namespace AlmeBex.Core.Text.Lexicon;

/// <summary>
/// Readings (tone-marked pinyin) of Chinese words, from the CC-CEDICT table the core ships
/// (<c>cedict.u8.gz</c>). Without the table, or when the pinyin service is unavailable, the index is empty
/// and nothing has a reading.
/// </summary>
public sealed class PinyinIndex
{
    private const string Resource = "cedict.u8.gz";

    private static readonly Lazy<Dictionary<string, string>> Table = new(Load);

    private readonly IReadOnlyDictionary<string, string> _readings;

    private PinyinIndex(IReadOnlyDictionary<string, string> readings) => _readings = readings;

    public static PinyinIndex Empty { get; } = new(new Dictionary<string, string>());

    public static PinyinIndex FromService(IPinyinService pinyin) =>
        pinyin.IsAvailable && Table.Value.Count > 0 ? new PinyinIndex(Table.Value) : Empty;

    public bool IsEmpty => _readings.Count == 0;

    /// <summary>The longest headword this index knows, for greedy matching.</summary>
    public int LongestWord { get; } = 8;

    public bool TryGetReading(string word, out string reading) => _readings.TryGetValue(word, out reading!);

    /// <summary>
    /// Splits a run of Han characters into words, longest known word first; a character the index
    /// doesn't know stands alone with a null reading.
    /// </summary>
    public IEnumerable<(string Word, string? Reading)> Words(string hanRun)
    {
        var i = 0;
        while (i < hanRun.Length)
        {
            var matched = false;
            for (var length = Math.Min(LongestWord, hanRun.Length - i); length > 0; length--)
            {
                var word = hanRun.Substring(i, length);
                if (_readings.TryGetValue(word, out var reading))
                {
                    yield return (word, reading);
                    i += length;
                    matched = true;
                    break;
                }
            }
            if (matched) continue;
            // A surrogate pair stays together.
            var step = char.IsHighSurrogate(hanRun[i]) && i + 1 < hanRun.Length ? 2 : 1;
            yield return (hanRun.Substring(i, step), null);
            i += step;
        }
    }

    /// <summary>
    /// Reads "traditional simplified [pin1 yin1] /sense/" rows; both headwords get the reading. A
    /// lower-case reading (a common word) wins over a capitalised one (a name).
    /// </summary>
    private static Dictionary<string, string> Load()
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        Stream source;
        try
        {
            source = AlmeBexCore.Resources.OpenBinary(Resource);
        }
        catch (FileNotFoundException)
        {
            return result;
        }
        using var gz = new GZipStream(source, CompressionMode.Decompress);
        using var reader = new StreamReader(gz, System.Text.Encoding.UTF8);
        var names = new HashSet<string>(StringComparer.Ordinal);
        while (reader.ReadLine() is { } line)
        {
            if (line.Length == 0 || line[0] == '#') continue;
            var open = line.IndexOf('[');
            var close = open < 0 ? -1 : line.IndexOf(']', open + 1);
            if (close < 0) continue;
            var heads = line[..open].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var numbered = line[(open + 1)..close];
            var isName = numbered.Length > 0 && char.IsUpper(numbered[0]);
            var reading = string.Join(' ', numbered.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(ToneMarked));
            foreach (var head in heads)
            {
                if (result.ContainsKey(head) && !(names.Contains(head) && !isName)) continue;
                result[head] = isName ? reading : reading.ToLowerInvariant();
                if (isName) names.Add(head); else names.Remove(head);
            }
        }
        return result;
    }

    /// <summary>"hao3" → "hǎo", "lu:4" → "lǜ"; tone 5 (neutral) and toneless syllables lose the digit.</summary>
    public static string ToneMarked(string syllable)
    {
        var s = syllable.Replace("u:", "ü").Replace("v", "ü");
        if (s.Length < 2 || !char.IsDigit(s[^1])) return s;
        var tone = s[^1] - '0';
        s = s[..^1];
        if (tone is < 1 or > 4) return s;
        // The mark goes on a or e, on the o of ou, else on the last vowel.
        var lower = s.ToLowerInvariant();
        var at = lower.IndexOf('a') is >= 0 and var a ? a
            : lower.IndexOf('e') is >= 0 and var e ? e
            : lower.IndexOf("ou", StringComparison.Ordinal) is >= 0 and var o ? o
            : lower.LastIndexOfAny(['a', 'e', 'i', 'o', 'u', 'ü']);
        if (at < 0) return s;
        const string vowels = "aeiouü";
        string[] marked = ["āēīōūǖ", "áéíóúǘ", "ǎěǐǒǔǚ", "àèìòùǜ"];
        var v = vowels.IndexOf(lower[at]);
        var mark = marked[tone - 1][v];
        return s[..at] + (char.IsUpper(s[at]) ? char.ToUpperInvariant(mark) : mark) + s[(at + 1)..];
    }
}
