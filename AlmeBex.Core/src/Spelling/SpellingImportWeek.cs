using AlmeBex.Core.Text;

namespace AlmeBex.Core.Spelling;

// One weekly word list as imported: the week's number, its title, and its words.
public sealed record SpellingImportWeek(
    int WeekNo,
    string Title,
    IReadOnlyList<ListCard> Words);
