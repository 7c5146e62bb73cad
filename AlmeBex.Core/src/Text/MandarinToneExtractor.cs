namespace AlmeBex.Core.Text;

/// <summary>Pure extraction of each character's Mandarin tone from its offline pinyin, mapping tone-marked
/// vowels to their numbered spelling.</summary>
public static class MandarinToneExtractor
{
    /// <summary>
    /// Index-aligned with Replacements: entry i maps to entry i, so both arrays keep the same
    /// length and order. ü spells as v, e.g. ǚ → v3.
    /// </summary>
    private static readonly string[] Marked = ["ā", "á", "ǎ", "à", "ō", "ó", "ǒ", "ò", "ē", "é", "ě", "è", "ī", "í", "ǐ", "ì", "ū", "ú", "ǔ", "ù", "ǖ", "ǘ", "ǚ", "ǜ", "ń", "ň", "ǹ", "ḿ"];
    private static readonly string[] Replacements = ["a1", "a2", "a3", "a4", "o1", "o2", "o3", "o4", "e1", "e2", "e3", "e4", "i1", "i2", "i3", "i4", "u1", "u2", "u3", "u4", "v1", "v2", "v3", "v4", "n2", "n3", "n4", "m2"];
    /// <summary>
    /// Base letters carrying a combining mark, index-aligned with LegacyReplacements.
    /// </summary>
    private static readonly string[] LegacyMarked = ["a̍", "e̍", "o̍", "i̍", "u̍", "u̍m"];
    private static readonly string[] LegacyReplacements = ["a4", "e4", "o4", "i4", "u4", "m4"];
    private const string LastLatinVocabulary = "aeiouüv";
}
