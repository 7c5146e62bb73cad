namespace AlmeBex.Core.Games;

using AlmeBex.Core.Text;

/// <summary>Pure flash-card game state: slot management and card scoring.
/// The shuffled deck is injected, so no RNG lives here.</summary>
public sealed class CardGameEngine
{
    /// <summary>
    /// Cards waiting to be dealt, drawn from the front in the injected shuffled order.
    /// </summary>
    private readonly Queue<ListCard> undeal;
    /// <summary>
    /// A null entry is an empty table slot.
    /// </summary>
    private readonly ListCard?[] slots;
    /// <summary>
    /// Results pairs this list with scores by position, so entries must be appended in the same
    /// order as their scores.
    /// </summary>
    private readonly List<ListCard> undealt;
    private readonly List<CardScore> scores;

    // The per-game ceiling and the running total.
    private readonly int maxScore;
    private int totalScore;

    /// <summary>Engine over a shuffled deck; the table shows three cards by default.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public CardGameEngine(IEnumerable<ListCard> shuffledDeck, int slotCount = 3)
    {
        undeal = new Queue<ListCard>(shuffledDeck);
        slots = new ListCard?[slotCount];
        undealt = new List<ListCard>();
        scores = new List<CardScore>();
        // Fixed from the deck size at construction, five points per card: a 12-card deck caps at
        // 60.
        maxScore = 5 * undeal.Count;
    }

    /// <summary>A seconds-per-card value meaning each card waits until it is tapped.</summary>
    public const int PauseUntilTapped = 0;

    /// <summary>The settings this game was dealt with.</summary>
    public CardGameConfig Config { get; init; } = new(5);

    public int TotalCards
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get => undeal.Count + scores.Count;
    }

    public int MaxScore
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get => maxScore;
    }

    public int TotalScore
    {
        get => totalScore;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private set => totalScore = value;
    }

    public int CardsPlayed
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get => scores.Count;
    }

    /// <summary>
    /// Complete once nothing is queued and every slot is empty.
    /// </summary>
    public bool IsComplete
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get => undeal.Count == 0 && slots.All(slot => slot is null);
    }

    public bool AllScored
    {
        // True before any card is scored, because All over an empty list is true.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get => scores.All(score => score.IsCorrect);
    }

    public IReadOnlyList<ListCard> Slots
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get => slots;
    }

    /// <summary>Each played card paired with its score.</summary>
    public IReadOnlyList<CardResult> Results
    {
        // Zip stops at the shorter list, and ToArray returns a snapshot that later plays do not
        // change.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get => undealt.Zip(scores, (card, score) => new CardResult(card, score)).ToArray();
    }

    /// <summary>Fills every empty table slot from the front of the deck.</summary>
    public void Deal()
    {
        for (int i = 0; i < slots.Length && undeal.Count > 0; i++)
            slots[i] ??= undeal.Dequeue();
    }

    /// <summary>Scores the card in <paramref name="slot"/>, clears the slot and deals into it.</summary>
    public CardResult Play(int slot, CardScore score)
    {
        var card = slots[slot] ?? throw new InvalidOperationException($"Slot {slot} is empty.");
        slots[slot] = null;
        undealt.Add(card);
        scores.Add(score);
        TotalScore += score.Points;
        Deal();
        return new CardResult(card, score);
    }

    /// <summary>0-100: total score over MaxScore × 100.</summary>
    public double AccuracyPct
    {
        // The zero guard covers an empty deck; a score of 45 out of 60 gives 75.0.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get => maxScore == 0 ? 0.0 : (double)totalScore / maxScore * 100.0;
    }
}
