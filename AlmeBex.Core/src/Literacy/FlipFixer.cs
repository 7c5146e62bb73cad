namespace AlmeBex.Core.Literacy;

/// <summary>How a wrong pick in a round is handled: shown the answer, or hinted and asked again.</summary>
public enum FlipFixerContext
{
    Relevant,
    HintedRelevant,
}

/// <summary>One question of the letter-reversal practice: which letter completes the word.</summary>
public sealed record FlipFixerRound(
    string Prompt,
    string? MaskedWord,
    string? ScriptText,
    string? MnemonicText,
    IReadOnlyList<char> Options,
    char Answer,
    string Reason,
    FlipFixerContext Context);

/// <summary>The mirror-image letter pairs and a word for each letter.</summary>
public static class Flip
{
    private static readonly Dictionary<char, char> Mirror = new()
    {
        ['b'] = 'd', ['d'] = 'b', ['p'] = 'q', ['q'] = 'p', ['n'] = 'u', ['u'] = 'n', ['m'] = 'w', ['w'] = 'm',
    };

    private static readonly Dictionary<char, string[]> Words = new()
    {
        ['b'] = ["bed", "bag"], ['d'] = ["dog", "dad"], ['p'] = ["pig", "pen"], ['q'] = ["queen", "quiz"],
        ['n'] = ["net", "nut"], ['u'] = ["up", "under"], ['m'] = ["map", "mud"], ['w'] = ["web", "wet"],
    };

    private static readonly Dictionary<char, string> Reasons = new()
    {
        ['b'] = "the bat comes before the ball",
        ['d'] = "the drum comes before the stick",
        ['p'] = "the stick hangs down on the left",
        ['q'] = "the stick hangs down on the right",
        ['n'] = "one hump on top",
        ['u'] = "a cup open at the top",
        ['m'] = "two humps on top",
        ['w'] = "two cups open at the top",
    };

    /// <summary>The letter that is the mirror image of <paramref name="letter"/>, or the letter itself.</summary>
    public static char Partner(char letter) => Mirror.GetValueOrDefault(char.ToLowerInvariant(letter), letter);

    /// <summary>A word starting with <paramref name="letter"/>; the letter itself when none is known.</summary>
    public static string Example(char letter) => Examples(letter)[0];

    internal static string[] Examples(char letter) =>
        Words.TryGetValue(char.ToLowerInvariant(letter), out var words) ? words : [letter.ToString()];

    internal static string Reason(char letter) =>
        Reasons.GetValueOrDefault(char.ToLowerInvariant(letter), $"it is the letter {letter}");
}

/// <summary>Builds and scores the letter-reversal (b/d, p/q ...) practice.</summary>
public static class FlipFixer
{
    /// <summary>Two rounds a focus letter: the first shows the answer after a wrong pick, the second
    /// hints and lets the learner try again.</summary>
    public static IReadOnlyList<FlipFixerRound> BuildRounds(IReadOnlyList<char> focusLetters)
    {
        var rounds = new List<FlipFixerRound>();
        foreach (var raw in focusLetters.Take(LetterReversalReport.MaxFocusLetters))
        {
            var letter = char.ToLowerInvariant(raw);
            var partner = Flip.Partner(letter);
            var words = Flip.Examples(letter);
            for (var i = 0; i < 2; i++)
            {
                var word = words[i % words.Length];
                char[] options = i % 2 == 0 ? [letter, partner] : [partner, letter];
                rounds.Add(new FlipFixerRound(
                    Prompt: $"Which letter starts this word?",
                    MaskedWord: "_" + word[1..],
                    ScriptText: null,
                    MnemonicText: $"{letter}: {Flip.Reason(letter)}",
                    Options: options.Distinct().ToArray(),
                    Answer: letter,
                    Reason: Flip.Reason(letter),
                    Context: i == 0 ? FlipFixerContext.Relevant : FlipFixerContext.HintedRelevant));
            }
        }
        return rounds;
    }

    /// <summary>"Round 2 of 6" for the zero-based <paramref name="index"/>.</summary>
    public static string ProgressText(int index, int count) => $"Round {index + 1} of {count}";

    /// <summary>The closing line once the last round (zero-based <paramref name="index"/>) is answered.</summary>
    public static string ResultText(int index, int count, int correct) =>
        $"{correct} of {Math.Min(index + 1, count)} right first time";
}
