namespace AlmeBex.Core.Text;

/// <summary>One list entry engraved onto a reader card. <paramref name="Pinyin"/> and <paramref name="English"/>
/// are the indented sub-lines; null = absent. <paramref name="BlankLinesBefore"/> is authored spacing that
/// belongs to this card.</summary>
public sealed record ListCard(int LineNumber, string Text, string? Pinyin, string? English, int BlankLinesBefore = 0);

/// <summary>One stanza of an insert: its title and the cards under it. <see cref="Cards"/> may be empty.
/// <see cref="TitlePinyin"/>/<see cref="TitleEnglish"/> are the indented title sub-lines — null = absent.
/// <paramref name="BlankLinesBefore"/> is authored spacing that precedes the divider line.
/// <see cref="HasHeader"/> is true when the title parsed from a real divider line.</summary>
public sealed record ListSection(int Index, string Title, IReadOnlyList<ListCard> Cards, string? TitlePinyin = null, string? TitleEnglish = null, int BlankLinesBefore = 0, bool HasHeader = false)
{
    /// <summary>The label the player shows above the cards — just the section title.</summary>
    public string DisplayTitle => this.Title;
}
