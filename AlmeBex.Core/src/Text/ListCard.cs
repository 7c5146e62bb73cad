namespace AlmeBex.Core.Text;

/// <summary>One list entry engraved onto a reader card. <paramref name="Pinyin"/> and <paramref name="English"/>
/// are the indented sub-lines; null = absent. <paramref name="BlankLinesBefore"/> is authored spacing that
/// belongs to this card.</summary>
public sealed record ListCard(int LineNumber, string Text, string? Pinyin, string? English, int BlankLinesBefore = 0)
{
    /// <summary>Index of the section the card stands in; 0 for a list without sections.</summary>
    public int Index { get; init; }

    /// <summary>What kind of entry this is; parsed list lines are text cards.</summary>
    public AlmeBex.Core.Games.CardType Type { get; init; } = AlmeBex.Core.Games.CardType.Text;

    /// <summary>The homework season the card belongs to (<see cref="BookAnalyzer"/>); 0 when none.</summary>
    public int HomeworkDivision { get; init; }

    /// <summary>True when the card has text to study.</summary>
    public bool HasContent => !string.IsNullOrWhiteSpace(Text);

    /// <summary>The units a reading is scored by: characters for CJK text, lower-cased words otherwise.</summary>
    public IReadOnlyList<string> Units => HanziCharacters.IsCjk(Text)
        ? [.. Text.Where(char.IsLetterOrDigit).Select(ch => ch.ToString())]
        : [.. Text.ToLowerInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(w => new string([.. w.Where(char.IsLetterOrDigit)])).Where(w => w.Length > 0)];

    /// <summary>The variants the card lists, split at '/' and '、'.</summary>
    public IReadOnlyList<ListCardItem> Items =>
        [.. Text.Split(['/', '、'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(t => new ListCardItem(t))];
}

/// <summary>One stanza of an insert: its title and the cards under it. <see cref="Cards"/> may be empty.
/// <see cref="TitlePinyin"/>/<see cref="TitleEnglish"/> are the indented title sub-lines — null = absent.
/// <paramref name="BlankLinesBefore"/> is authored spacing that precedes the divider line.
/// <see cref="HasHeader"/> is true when the title parsed from a real divider line.</summary>
public sealed record ListSection(int Index, string Title, IReadOnlyList<ListCard> Cards, string? TitlePinyin = null, string? TitleEnglish = null, int BlankLinesBefore = 0, bool HasHeader = false)
{
    /// <summary>The label the player shows above the cards — just the section title.</summary>
    public string DisplayTitle => this.Title;
}

/// <summary>One part of a list card's text (a card may list variants split by '/' or '、').</summary>
public sealed record ListCardItem(string Text);
