/*
 * Tracks one flashcard run. Open resets the book, section, deck size, start time and seen-card
 * set, and it touches the idle timer; each NoteInteraction then touches the timer again and
 * records the card's line. FlashcardSessionRecord holds a run's totals, including elapsed and
 * active milliseconds.
 */
using AlmeBex.Core.Analytics;

namespace AlmeBex.Core.Games;

public sealed record FlashcardSessionRecord(
    Guid BookId,
    int? Section,
    int DeckTotal,
    int CardsSeen,
    bool Completed,
    int DurationMs,
    int ActiveMs);

public sealed class FlashcardSessionCapture
{
    private readonly ActivePracticeTimer _timer;
    private readonly HashSet<int> _seenLines = [];
    private Guid? _bookId;
    private int? _section;
    private int _deckTotal;
    private DateTimeOffset _openedAt;

    public FlashcardSessionCapture(TimeSpan? idleTimeout = null)
        => _timer = new ActivePracticeTimer(idleTimeout ?? ActivePracticeTimer.DefaultIdleTimeout);

    public bool IsOpen { get; private set; }

    public int CardsSeen => _seenLines.Count;

    public void Open(Guid bookId, int? section, int deckTotal, DateTimeOffset now)
    {
        _bookId = bookId;
        _section = section;
        _deckTotal = deckTotal;
        _openedAt = now;
        // A second Open drops the earlier run's cards, so counts never carry over.
        _seenLines.Clear();
        _timer.Touch(now);
        IsOpen = true;
    }

    /// <summary>
    /// A real learner action -- a tile press, a flip, a rating, a skip -- and the
    /// card it happened on.
    /// </summary>
    public void NoteInteraction(DateTimeOffset now, int? currentCardLine)
    {
        _timer.Touch(now);
        // A null card line still keeps the timer active but adds no seen card.
        if (currentCardLine is { } line) _seenLines.Add(line);
    }
}
