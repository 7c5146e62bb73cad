/*
 * Splits a CC-CEDICT sense body into trimmed, semicolon-separated senses without allocating, and
 * holds the limits CedictService applies to a headword's gloss. addTone walks those senses,
 * optionally skipping "CL:" senses, and cuts each at its last tone digit. When the part before
 * that digit is all a–z, it appends the matching tone word, and it keeps only results that pass
 * the shape checks below.
 */
using ToolGood.Words.Pinyin;

namespace AlmeBex.Core.Text;

/// <summary>
/// Parses one CC-CEDICT line into glyph keys and in-app senses.
/// </summary>
public static class CedictLine
{
    /// <summary>
    /// CedictService keeps at most two senses, cuts the joined gloss to 90 characters, and ranks
    /// lower-case readings 0 and capitalised ones 1.
    /// </summary>
    public const int MaxSenses = 2;
    public const int MaxGlossLength = 90;
    public const byte BestRank = 0;

    public ref struct SenseEnumerator
    {
        private ReadOnlySpan<char> body;

        public SenseEnumerator(ReadOnlySpan<char> body) => this.body = body;

        public ReadOnlySpan<char> Current { get; private set; }

        public SenseEnumerator GetEnumerator() => this;

        /// <summary>
        /// Each call yields the next trimmed piece and drops it with its separator: "a; ;b;" yields
        /// "a", "", "b" and then stops, with no empty piece after the final separator.
        /// </summary>
        public bool MoveNext()
        {
            if (body.IsEmpty)
                return false;
            var semi = body.IndexOf(';');
            Current = (semi < 0 ? body : body[..semi]).Trim();
            body = semi < 0 ? default : body[(semi + 1)..];
            return true;
        }
    }

    /// <summary>
    /// Parallel to toneWords: index t maps a digit here to the suffix there.
    /// </summary>
    private static readonly string[] cedictTones = ["1", "2", "3", "4", "5"];
    private static readonly string[] toneWords = ["s1", "s2", "s3", "s4", "5"];

    private static void addTone(ReadOnlySpan<char> body, bool skipPointers, List<string> into)
    {
        foreach (var sense in new SenseEnumerator(body))
        {
            if (skipPointers && sense.StartsWith("CL:", StringComparison.Ordinal))
                continue;
            var word = sense.ToString();
            for (var t = 0; t < cedictTones.Length; t++)
            {
                var end = word.LastIndexOf(cedictTones[t], StringComparison.Ordinal);
                if (end <= 0)
                    continue;
                var syllable = word[..end];
                if (syllable.All(c => c >= 'a' && c <= 'z'))
                    word = syllable + toneWords[t];
            }

            // Kept only with no Chinese or ASCII digits, 3 to 11 characters, at least two distinct
            // characters, and PinyinIndex() equal to 0.
            if (!word.ContainsChinese() &&
                !word.Any(static c => c >= '0' && c <= '9') &&
                word.Length is >= 3 and <= 11 &&
                word.Distinct().Take(4).Count() > 1 &&
                word.PinyinIndex() == 0)
                into.Add(word);
        }
    }

}
