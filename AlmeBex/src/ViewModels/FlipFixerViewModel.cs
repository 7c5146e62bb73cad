/*
 * Runs a letter-reversal practice: a request names the focus letters, FlipFixer builds a fixed
 * list of rounds from them, and the view model steps through that list one round at a time. Each
 * round's text is copied into observable properties and its candidate letters into Options. Choose
 * scores a pick and writes feedback, and Next either advances or, after the last round, produces
 * the result summary. Activate and Deactivate tie a round set to the screen's lifetime, while the
 * focus letters carry over between visits.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlmeBex.Core.Literacy;

namespace AlmeBex.ViewModels;

/// <summary>
/// Parameter passed to the flip-fixer activity: the letters to train.
/// </summary>
public sealed record FlipFixerRequest(IReadOnlyList<char> FocusLetters);

public sealed partial class FlipFixerOption : ObservableObject
{
    private readonly char letter;

    public required char Letter
    {
        get => letter;
        init => letter = value;
    }

    /// <summary>
    /// Recomputed from the letter on every read via Flip.Example; the letter itself is fixed at
    /// init.
    /// </summary>
    public string Text => Flip.Example(letter);

    /// <summary>
    /// Set by Choose, so the view can mark the picked option and the revealed correct one
    /// separately.
    /// </summary>
    [ObservableProperty] private bool isChosen;
    [ObservableProperty] private bool isRevealedCorrect;
}

public partial class FlipFixerViewModel : ObservableObject
{
    private IReadOnlyList<FlipFixerRound> _rounds = Array.Empty<FlipFixerRound>();
    private int _index;
    /// <summary>
    /// Counts rounds in which the correct letter was picked before the round closed.
    /// </summary>
    private int _correct;

    public System.Collections.ObjectModel.ObservableCollection<FlipFixerOption> Options { get; } = new();
    [ObservableProperty] private string prompt = null!;
    [ObservableProperty] private string? maskedWord;
    [ObservableProperty] private bool hasMaskedWord;
    [ObservableProperty] private string? scriptText;
    [ObservableProperty] private string? mnemonicText;
    [ObservableProperty] private string progressText = null!;
    [ObservableProperty] private string? feedbackText;
    [ObservableProperty] private bool hasFeedback;
    [ObservableProperty] private bool isComplete;
    [ObservableProperty] private string resultText = null!;
    [ObservableProperty] private bool isAnswered;

    /// <summary>
    /// The focus letters of this training group.
    /// </summary>
    private IReadOnlyList<char> _focusLetters = Array.Empty<char>();

    /// <summary>
    /// Builds the rounds for the requested letters and shows the first one.
    /// </summary>
    public void Start(FlipFixerRequest request)
    {
        // Kept so that Restart and a later Activate rebuild the same letters.
        _focusLetters = request.FocusLetters;
        _rounds = FlipFixer.BuildRounds(request.FocusLetters);
        _index = 0;
        _correct = 0;
        IsComplete = false;
        ShowRound();
    }

    [RelayCommand]
    public void Restart() => Start(new FlipFixerRequest(_focusLetters));

    /// <summary>The letters practised when the screen opens without a request: the b/d and p/q pairs.</summary>
    private static readonly IReadOnlyList<char> DefaultFocusLetters = ['b', 'd', 'p'];

    /// <summary>Starts a round set when the screen opens, unless one is already under way.</summary>
    public void Activate()
    {
        // An empty round list means no practice is under way, either on the first open or after
        // Deactivate; letters from the last request take precedence over the default.
        if (_rounds.Count == 0)
            Start(new FlipFixerRequest(_focusLetters.Count > 0 ? _focusLetters : DefaultFocusLetters));
    }

    /// <summary>Ends the practice when the screen closes; the next visit starts afresh.</summary>
    public void Deactivate()
    {
        // Emptying _rounds is what makes the next Activate start a new set; _focusLetters is left
        // as it is.
        _rounds = Array.Empty<FlipFixerRound>();
        Options.Clear();
    }

    /// <summary>
    /// Needs _index to be a valid position in _rounds; it resets feedback and IsAnswered so Choose
    /// accepts a pick again, and replaces Options with fresh, unchosen objects.
    /// </summary>
    private void ShowRound()
    {
        var round = _rounds[_index];
        Prompt = round.Prompt;
        MaskedWord = round.MaskedWord;
        HasMaskedWord = !string.IsNullOrEmpty(round.MaskedWord);
        ScriptText = round.ScriptText;
        MnemonicText = round.MnemonicText;
        ProgressText = FlipFixer.ProgressText(_index, _rounds.Count);
        FeedbackText = null;
        HasFeedback = false;
        IsAnswered = false;

        Options.Clear();
        foreach (var option in round.Options)
            Options.Add(new FlipFixerOption { Letter = option });
    }

    [RelayCommand]
    private void Choose(FlipFixerOption option)
    {
        // Once a round is answered, further picks are ignored until Next shows a new round.
        if (IsAnswered)
            return;

        var round = _rounds[_index];
        option.IsChosen = true;

        if (option.Letter == round.Answer)
        {
            // Counted at most once per round, because a correct pick sets IsAnswered and blocks
            // later picks.
            _correct++;
            FeedbackText = $"Yes — “{Flip.Example(round.Answer)}” has the {round.Answer}: {round.Reason}";
            IsAnswered = true;
        }
        else if (round.Context == FlipFixerContext.HintedRelevant)
        {
            // A wrong pick here leaves IsAnswered false, so another option can be tried; the
            // picked option stays marked as chosen.
            FeedbackText = $"Yes — “{Flip.Example(option.Letter)}” has the {option.Letter}: {round.Reason}\nBut {round.Answer}-words need the {round.Answer} — try another.";
        }
        else
        {
            // Relevant rounds: reveal the correct word.
            foreach (var o in Options)
                o.IsRevealedCorrect = o.Letter == round.Answer;
            FeedbackText = $"Not quite — “{Flip.Example(round.Answer)}”, not “{Flip.Example(option.Letter)}” ({round.Reason}) — {round.Answer} is for flipping letters.";
            IsAnswered = true;
        }

        HasFeedback = true;
    }

    [RelayCommand]
    private void Next()
    {
        // With 5 rounds, Next at _index 4 sees 5 >= 5 and finishes; _index stays on the last
        // round, and ResultText receives that index, not the count.
        if (_index + 1 >= _rounds.Count)
        {
            ResultText = FlipFixer.ResultText(_index, _rounds.Count, _correct);
            IsComplete = true;
            return;
        }

        _index++;
        ShowRound();
    }
}
