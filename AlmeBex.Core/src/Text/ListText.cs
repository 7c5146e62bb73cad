namespace AlmeBex.Core.Text;

/// <summary>
/// Reads a list book's text into sections of cards. A line starting with '#' is a divider that opens a section
/// (its title follows the '#'); every other line is a card, and the first two lines indented under a card are its
/// pinyin and English. Cards before the first divider form a section with an empty title.
/// </summary>
public static class ListText
{
    public static IReadOnlyList<ListSection> Parse(string? text)
    {
        var sections = new List<ListSection>();
        var cards = new List<ListCard>();
        string title = "";
        var hasHeader = false;
        var blanks = 0;
        string? word = null, pinyin = null, english = null;
        int wordLine = 0, wordBlanks = 0;

        void FlushCard()
        {
            if (word is not null)
                cards.Add(new ListCard(wordLine, word, pinyin, english, wordBlanks));
            word = pinyin = english = null;
        }

        void FlushSection()
        {
            FlushCard();
            if (cards.Count > 0 || hasHeader)
                sections.Add(new ListSection(sections.Count, title, cards.ToList(), HasHeader: hasHeader));
            cards.Clear();
        }

        var lines = (text ?? "").Replace("\r\n", "\n").Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            if (line.Length == 0) { blanks++; continue; }
            if (line.StartsWith('#'))
            {
                FlushSection();
                title = line.TrimStart('#').Trim();
                hasHeader = true;
                blanks = 0;
                continue;
            }
            if (word is not null && char.IsWhiteSpace(lines[i][0]) && english is null)
            {
                if (pinyin is null) pinyin = line; else english = line;
                continue;
            }
            FlushCard();
            (word, wordLine, wordBlanks, blanks) = (line, i + 1, blanks, 0);
        }
        FlushSection();
        return sections;
    }
}
