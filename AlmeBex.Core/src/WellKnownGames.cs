namespace AlmeBex.Core;

/// <summary>The game slugs stamped on game results (the <c>game</c> key of their details JSON).</summary>
public static class WellKnownGames
{
    public const string Pinyin = "pinyin";
    public const string SpellKey = "spell_key";
    public const string SpellYin = "spell_yin";
    public const string SpellJyutPing = "spell_jyutping";
}

/// <summary>The kinds of word list a test can be filtered by.</summary>
public static class WellKnownLists
{
    /// <summary>Lists of Chinese words (Han text).</summary>
    public const string Chinese = "chinese";
}
