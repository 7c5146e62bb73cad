namespace AlmeBex.Core.Text;

/// <summary>
/// What a character is made of and what its radical is.
/// </summary>
public sealed record CharacterPart(string Glyph, string Meaning);

/// <summary>
/// Record equality compares Components by reference, so two equal lists in different instances make
/// the records unequal.
/// </summary>
public sealed record CharacterComposition(
    string Character,
    CharacterPart Radical,
    int RadicalNumber,
    bool IsSimplifiedRadical,
    int ResidualStrokes,
    int? TotalStrokes,
    string? RadicalFullForm,
    IReadOnlyList<CharacterPart> Components)
{
    /// <summary>The character occupies its full radical box — the seal 乙 radical 5 entry.</summary>
    public bool IsWholeRadical => TotalStrokes is int && ResidualStrokes == 0;

    /// <summary>
    /// An empty Components list means the character has no recorded components.
    /// </summary>
    public bool HasComponents => Components.Count > 0;
}
