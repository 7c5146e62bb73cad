using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Games;
using AlmeBex.Core.Leveling;
using AlmeBex.Core.Navigation;
using AlmeBex.Core.Recall;
using AlmeBex.Core.Text;
using AlmeBex.Services;

namespace AlmeBex.ViewModels;

/// <summary>One row of the word-list player's activity picker.</summary>
public sealed record CardSlot(string Title, WordListMode Mode, string Subtitle, string Glyph, bool IsSelected);

/// <summary>A card game length preset: its name and how many cards a game deals (0 for the whole deck). A preset that
/// leaves the length alone keeps the length already set.</summary>
public sealed record GamePreset(string Name, int Questions, bool GameLeavesLengthAlone = false);

/// <summary>One table place of the card game: its position and the card on it (null when empty).</summary>
public sealed record GameTableSlot(int Index, ListCard? Card)
{
    public string Text => Card?.Text ?? "";
    public bool IsEmpty => Card is null;
}

/// <summary>The glyphs of the activity picker's rows.</summary>
public static class Glyphs
{
    public const string Pencil = "✏️";
    public const string FlashCards = "🃏";
    public const string Play = "▶️";
    public const string Check = "✔️";
    public const string RecallSmiley = "🙂";
    public const string LeaderboardTrophy = "🏆";
}

/// <summary>Sent when the player enters a mode; <paramref name="Reset"/> names the state the new mode starts afresh.</summary>
public sealed record EnteringModeMessage(int EntryId, WordListMode Mode, string? Reset);

/// <summary>Counts the player's arrivals and hands each one's mode messages to the page's handler.</summary>
public sealed class ModeEntering
{
    int _entries;
    object? _recipient;

    /// <summary>Starts a new arrival; the handler receives the mode messages sent from then on.</summary>
    public int Enter(Action<EnteringModeMessage> handler)
    {
        if (_recipient is not null)
            WeakReferenceMessenger.Default.Unregister<EnteringModeMessage>(_recipient);
        _recipient = handler.Target ?? this;
        WeakReferenceMessenger.Default.Register<EnteringModeMessage>(_recipient, (_, m) => handler(m));
        return ++_entries;
    }
}

/// <summary>How much of a word list a section option covers.</summary>
public enum SectionScopeKind
{
    All,
    Half,
    Halves,
    Page,
    Numbers,
}

/// <summary>The reader's own number range over a list's sections (1-based; 0..0 is the whole list).</summary>
public sealed class CardFilter
{
    public int CustomMin { get; set; }
    public int CustomMax { get; set; }

    /// <summary>The first custom range the reader set in this run of the app; 0 until one is set.</summary>
    public static int FirstCustomMin { get; set; }
    public static int FirstCustomMax { get; set; }

    /// <summary>Whether the whole list is played shuffled; the reader's last choice.</summary>
    public static bool PickRandomly { get; set; } = true;
}

/// <summary>Maps the remembered mode names back to modes.</summary>
public static class SelectionMemory
{
    public static WordListMode? ModeNamed(string? name) =>
        Enum.TryParse<WordListMode>(name, out var mode) ? mode : null;
}

/// <summary>A word list's setup as the selection memory keeps it.</summary>
public sealed record WordListSetupMemory(string Mode, string Scope, int? Section, int CustomMin, int CustomMax);

/// <summary>Which book the hint options speak about.</summary>
public sealed record HintAsset(Guid? BookId, string Language)
{
    public static HintAsset ForBook(Book? book) => new(book?.Id, book?.Language ?? "");
}

/// <summary>The reader the player works for: the signed-in account.</summary>
public sealed partial record Reader(Guid Id);

/// <summary>The reader the player's results and selections are kept for.</summary>
public static class ReaderSelection
{
    public static Reader? Current { get; private set; }

    public static void Select(Guid? readerId) => Current = readerId is { } id ? new Reader(id) : null;
}

/// <summary>One card as the listening pane shows it: its syllables and the reaction to the last take.</summary>
public sealed partial class SpokenCardView(ListCard card) : ObservableObject
{
    public ListCard Card { get; } = card;

    public IReadOnlyList<HanziSyllable> Hanzi { get; } = [.. card.Units.Select(u => new HanziSyllable(u))];

    [ObservableProperty] private string reaction = "";
}

/// <summary>One syllable of a spoken card: its tone, the heard tone and the heard pitch contour.</summary>
public sealed partial class HanziSyllable(string text) : ObservableObject
{
    public string Text { get; } = text;

    [ObservableProperty] private int tone;
    [ObservableProperty] private int heardTone;
    [ObservableProperty] private IReadOnlyList<int> heardTones = [];
    [ObservableProperty] private double confidence;

    public ObservableCollection<double> ToneContour { get; } = [];

    /// <summary>Marks the syllable with what was heard; a null hit clears it.</summary>
    public void ApplyHit(SyllableHit? hit)
    {
        Confidence = hit is null ? 0 : hit.Heard == hit.Target ? hit.Confidence : 0;
        HeardTone = hit?.Tone ?? 0;
        HeardTones = hit?.Tone is { } t ? [t] : [];
    }
}

/// <summary>A recogniser over the app's speech service; cancelling stops what it is listening to.</summary>
public sealed class SpeechRecognizer(IAsrService asr)
{
    readonly CancellationTokenSource _cts = new();

    public IAsrService Service { get; } = asr;

    public CancellationToken Token => _cts.Token;

    public void Cancel() => _cts.Cancel();
}

/// <summary>The game families a run belongs to.</summary>
public enum GameFamily
{
    CardGame,
    Recall,
    StandbySetup,
}

/// <summary>A family of results as stored: its token names it in the results.</summary>
public sealed record SegmentFamily(string Token)
{
    public static SegmentFamily Recall { get; } = new("recall");
    public static SegmentFamily CardGame { get; } = new("card-game");
}

/// <summary>The ids of the recall segments.</summary>
public static class SegmentId
{
    public const string SayingRecall = "sig-det-igen";
}

/// <summary>Where a reader plays from; <see cref="Performance"/> is the stage.</summary>
public sealed record ReaderSeat(string Name)
{
    public static ReaderSeat Performance { get; } = new("performance");
    public static ReaderSeat Practice { get; } = new("practice");
}

/// <summary>What a result records about how it was played.</summary>
[Flags]
public enum UsageFlags
{
    None = 0,
    Shuffled = 1,
    Spoken = 2,
}

/// <summary>The recall segment a run plays: its id, category and result family.</summary>
public sealed partial record RecallSegment(string Id, string Category, SegmentFamily Family)
{
    public static RecallSegment SayingRecall { get; } = new(SegmentId.SayingRecall, "recall", SegmentFamily.Recall);
}

/// <summary>How a run's ending is written onto its result.</summary>
public sealed class SegmentOutcome
{
    public void Apply(CardGameResult result, RecallRunExit exit) => result.Exit = exit;
}

/// <summary>The segment a recall session runs in.</summary>
public sealed partial record SessionSegment(string Id, GameFamily Family)
{
    public SegmentOutcome Outcome { get; } = new();
}

/// <summary>The protocol names results are stored under.</summary>
public static class StageProtocol
{
    public static string StudyRecice(RecallSegment? segment) => $"study/{segment?.Category ?? "recall"}";
}

/// <summary>One scored play of a game or recall round.</summary>
public sealed class CardGameResult(Guid? bookId, Guid? readerId, string segmentId, int score, int asked,
    DateTimeOffset at, UsageFlags usage, SegmentFamily family)
{
    public Guid? BookId { get; } = bookId;
    public Guid? ReaderId { get; } = readerId;
    public string SegmentId { get; } = segmentId;
    public int Score { get; } = score;
    public int Asked { get; } = asked;
    public DateTimeOffset At { get; } = at;
    public UsageFlags Usage { get; } = usage;
    public SegmentFamily Family { get; } = family;
    public RecallRunExit Exit { get; set; } = RecallRunExit.Completed;
}

/// <summary>Shown when a recall round ends: the score, the best before it and the missed words.</summary>
public sealed record RecallReviewMessage(int Corrected, int Asked, int BestBefore, IReadOnlyList<RecallMissedVm> Missed,
    string MissedLine, string? Finding, RecallSegment? Segment);

/// <summary>Where a recall session stands.</summary>
public enum RecallPhase
{
    Answering,
    Revealed,
    Reviewing,
}

/// <summary>How hard the recall rounds are set.</summary>
public sealed record RecallDifficulty(int EffectiveDifficulty);

/// <summary>A recall run over a list's questions: the learner picks each word's meaning.</summary>
public sealed class RecallSession
{
    readonly IReadOnlyList<RecallQuestion> _questions;
    readonly List<RecallOutcome> _missed = [];

    public RecallSession(IReadOnlyList<RecallQuestion> questions, int optionsPerQuestion, bool answerBySpeech, int difficulty,
        SpeechRecognizer? recognizer = null, bool autoListenWhenAnswering = false, bool softMatching = false,
        TimeSpan revealDwell = default, bool revealDwellAuto = false, bool configured = false)
    {
        _questions = questions;
        OptionsPerQuestion = optionsPerQuestion;
        AnswerBySpeech = answerBySpeech;
        Difficulty = difficulty;
        Recognizer = recognizer;
        AutoListenWhenAnswering = autoListenWhenAnswering;
        SoftMatching = softMatching;
        RevealDwell = revealDwell;
        RevealDwellAuto = revealDwellAuto;
        Configured = configured;
        Phase = questions.Count == 0 ? RecallPhase.Reviewing : RecallPhase.Answering;
    }

    public int OptionsPerQuestion { get; }
    public bool AnswerBySpeech { get; }
    public int Difficulty { get; }
    public SpeechRecognizer? Recognizer { get; }
    public bool AutoListenWhenAnswering { get; }
    public bool SoftMatching { get; }
    public TimeSpan RevealDwell { get; }
    public bool RevealDwellAuto { get; }
    public bool Configured { get; }

    public SessionSegment Segment { get; } = new(SegmentId.SayingRecall, GameFamily.Recall);

    public RecallPhase Phase { get; private set; }

    public int Index { get; private set; }

    public int Count => _questions.Count;

    public RecallQuestion? Current => Index < _questions.Count ? _questions[Index] : null;

    /// <summary>Questions answered so far.</summary>
    public int Asked { get; private set; }

    /// <summary>Questions answered right.</summary>
    public int Corrected { get; private set; }

    /// <summary>Options left off the current question because the list has too few meanings.</summary>
    public int MaskedCount => Current is { } q ? Math.Max(0, OptionsPerQuestion - q.Options.Count) : 0;

    public IReadOnlyList<RecallOutcome> Missed => _missed;

    /// <summary>True when the last answer was right.</summary>
    public bool AllCorrect { get; private set; } = true;

    /// <summary>The outcomes of the answered questions, in order.</summary>
    public List<RecallOutcome> Answers { get; } = [];

    public void Choose(RecallOptionVm chosen)
    {
        if (Phase != RecallPhase.Answering || Current is not { } q)
            return;
        var outcome = new RecallOutcome(q.Prompt, q.CorrectAnswer, chosen.Text, q.Direction);
        Answers.Add(outcome);
        Asked++;
        // With soft matching, an answer that differs only in case or whitespace counts as right.
        AllCorrect = outcome.IsCorrect || SoftMatching && Loose(chosen.Text) == Loose(q.CorrectAnswer);
        if (AllCorrect)
            Corrected++;
        else
            _missed.Add(outcome);
        Phase = RecallPhase.Revealed;
    }

    static string Loose(string text) => string.Concat(text.Where(c => !char.IsWhiteSpace(c))).ToLowerInvariant();

    /// <summary>Moves to the next question; false once every question is done.</summary>
    public bool Next()
    {
        Index++;
        if (Index < _questions.Count)
        {
            Phase = RecallPhase.Answering;
            return true;
        }
        Phase = RecallPhase.Reviewing;
        return false;
    }
}

/// <summary>Keeps recall results: recorded to the game-result store and kept for the best-score comparison.</summary>
public sealed class RecallResultStore(IGameResultRepository? repository)
{
    readonly List<CardGameResult> _results = [];

    public IReadOnlyList<CardGameResult> Results(Guid? bookId, string familyToken) =>
        [.. _results.Where(r => r.BookId == bookId && r.Family.Token == familyToken)];

    public void Record(CardGameResult result, RecallSession session, string protocol, IReadOnlyList<RecallOutcome> candidates)
    {
        _results.Add(result);
        if (repository is null || result.BookId is not { } bookId)
            return;
        double pct = result.Asked == 0 ? 0 : 100.0 * result.Score / result.Asked;
        var details = System.Text.Json.JsonSerializer.Serialize(new
        {
            protocol,
            exit = result.Exit.ToString(),
            items = candidates.Select(c => new { prompt = c.Prompt, answer = c.CorrectAnswer, chosen = c.ChosenAnswer }),
        });
        _ = repository.RecordAsync(bookId, result.Score, result.Asked, result.Asked, pct, null, null, details);
    }
}

/// <summary>Ranks a list's plays: each player's best, best first.</summary>
public static class PlayerStanding
{
    public static IEnumerable<LeaderboardRow> Rank(IReadOnlyList<GameResult> results, Player me)
    {
        int rank = 0;
        foreach (var best in results.GroupBy(r => r.UserId).Select(g => g.OrderByDescending(r => r.AccuracyPct).First())
                     .OrderByDescending(r => r.AccuracyPct))
        {
            rank++;
            yield return new LeaderboardRow
            {
                Rank = rank,
                MedalEmoji = rank switch { 1 => "🥇", 2 => "🥈", 3 => "🥉", _ => "" },
                Name = best.UserId == me.Id ? "Du" : $"Spiller {rank}",
                BestScore = best.Score,
                ScoreText = $"{best.Score}/{best.MaxScore} ({best.AccuracyPct:0}%)",
                IsYou = best.UserId == me.Id,
            };
        }
    }
}

/// <summary>Keeps the screen awake while a word list is studied; the desktop has no screen lock to hold.</summary>
public sealed class ScreenWakeLock
{
    public bool IsAllowed { get; private set; }

    public void Allow() => IsAllowed = true;
}

/// <summary>Takes spoken cards one at a time and hands each to the scorer.</summary>
public sealed class SpokenFeedbackQueue(Func<ListCard, string, int, CancellationToken, Task> score)
{
    CancellationTokenSource _cts = new();
    Task _tail = Task.CompletedTask;

    public void EnqueueSpoken(ListCard card, string path, int deckIndex)
    {
        var token = _cts.Token;
        _tail = _tail.ContinueWith(_ => token.IsCancellationRequested ? Task.CompletedTask : score(card, path, deckIndex, token),
            Scheduler()).Unwrap();
    }

    static TaskScheduler Scheduler() =>
        SynchronizationContext.Current is null ? TaskScheduler.Default : TaskScheduler.FromCurrentSynchronizationContext();

    public void Stop()
    {
        _cts.Cancel();
        _cts = new CancellationTokenSource();
    }
}

/// <summary>The player's own trail of what the user did, kept for diagnostics.</summary>
public static class Trail
{
    const int Kept = 50;
    static readonly Queue<string> entries = new();

    public static IReadOnlyList<string> Recent
    {
        get { lock (entries) return [.. entries]; }
    }

    public static void Speak(string line)
    {
        lock (entries)
        {
            entries.Enqueue($"{DateTimeOffset.UtcNow:HH:mm:ss} {line}");
            while (entries.Count > Kept) entries.Dequeue();
        }
    }
}
