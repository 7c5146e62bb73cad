namespace AlmeBex.Core.Text;

/// <summary>Picks the Chinese characters out of text.</summary>
public static class HanziCharacters
{
    static bool IsHanzi(char ch) => ch is >= '\u3400' and <= '\u9fff' or >= '\uf900' and <= '\ufaff';

    /// <summary>True when the text holds any Chinese character.</summary>
    public static bool IsCjk(string text) => text.Any(IsHanzi);

    /// <summary>Each distinct character of the texts, in reading order.</summary>
    public static IReadOnlyList<string> Read(IEnumerable<string> texts) =>
        [.. texts.SelectMany(t => t).Where(IsHanzi).Select(ch => ch.ToString()).Distinct()];
}

/// <summary>The homework seasons a list card can be marked with.</summary>
public static class BookAnalyzer
{
    public const int SeasonWinter = 1;
    public const int SeasonSpring = 4;
}

/// <summary>A list's own division into sections.</summary>
public static class WordListDivisions
{
    /// <summary>The section indexes the cards stand in, when the list has more than one section; else empty.</summary>
    public static IReadOnlyList<int> ForCards(IReadOnlyList<ListCard> cards)
    {
        var indexes = cards.Select(c => c.Index).Distinct().Order().ToList();
        return indexes.Count > 1 ? indexes : [];
    }
}
