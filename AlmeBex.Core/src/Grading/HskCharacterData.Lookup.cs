namespace AlmeBex.Core.Grading;

public sealed partial class HskCharacterData
{
    /// <summary>The HSK 3.0 band (1-9) of a character, or null when the list leaves it out.</summary>
    public int? Hsk3Band(int codePoint) => hsk3.TryGetValue(codePoint, out var band) ? band : null;
}
