using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.Audio.Pitch;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Services;
using AlmeBex.Core.Text;

namespace AlmeBex.ViewModels;

public partial class WordListPlayViewModel : ObservableObject
{
    #region Test Mode (English → Chinese)

    public bool IsTestNotStarted => _gameState == CardGameState.NotStarted;

    public bool IsTestPreparing => _gameState == CardGameState.Preparing;

    public bool IsTestReading => _gameState == CardGameState.Reading;

    public bool IsTestScoring => _gameState == CardGameState.Scoring;

    public bool IsTestComplete => _gameState == CardGameState.Complete;

    public bool IsTestRunning => _gameState != CardGameState.NotStarted;

    /// <summary>
    /// True only for a finished run in which no card was played.
    /// </summary>
    public bool HasTestNothingHeard => _gameState == CardGameState.Complete && _cardsPlayed == 0;

    /// <summary>
    /// Single progress indicator for Play-mode tests — used both before
    /// the first card (e.g. "3 words · 2 s per word") and during the run
    /// (e.g. "Word 2 of 3 · 15 s left").
    /// </summary>
    public string TestProgressText =>
        IsTestRunning
            ? $"Word {_cardsPlayed + 1} of {_listCards.Count} · {_secondsRemaining} s left"
            : $"{(_listCards.Count == 0 ? 0 : _listCards.Count)} words · {_secondsPerCard} s per word";

    public ObservableCollection<TestItemResult> TestItemResults { get; } = [];
    public ObservableCollection<TestTrendPoint> TestTrend { get; } = [];

    /// <summary>
    /// Starting a test, spelling practice and spelling test share the same guard, so none can begin
    /// while a test is running or paused mid-list.
    /// </summary>
    public bool CanStartTest => SelectedBook != null && CardCount > 0 && !IsTestRunning;

    /// <summary>The card currently being read / scored, or null outside a
    /// test. Lets code address the card by identity rather than by a count
    /// that drifts when a card throws before it is ever captured.</summary>
    private ListCard? CurrentTestCard =>
        _cardsPlayed >= 1 && _cardsPlayed <= _listCards.Count ? _listCards[_cardsPlayed - 1] : null;


    private void ShowCurrentTestItem()
    {
        if (CurrentTestCard is not { } card)
        {
            ActiveCardText = null;
            return;
        }

        ActiveCardText = card.FormattedDisplay();
    }

    [RelayCommand]
    private void PauseTest()
    {
        Interlocked.Increment(ref _generation);
        _timer?.Stop();
        DrainAndRunTestQueue();
        // Unlike CancelTest, pausing keeps _cardsPlayed, results and the card list, and only
        // returns to NotStarted so CanStartTest can turn true again.
        _gameState = CardGameState.NotStarted;
        OnPropertyChanged(nameof(IsTestNotStarted));
        OnPropertyChanged(nameof(IsTestReading));
        OnPropertyChanged(nameof(IsTestPreparing));
        OnPropertyChanged(nameof(TestProgressText));
        OnPropertyChanged(nameof(IsTestRunning));
        OnPropertyChanged(nameof(CanStartTest));
    }

    /// <summary>
    /// Queues a card-authored tone for real-time mic scoring.
    /// </summary>
    private void EnqueueScoreItem(ListCard card, string path, PcmAudio? decoded)
    {
        DrainAndRunTestQueue();
        _testQueue.Enqueue((path, decoded, 0, card));
        // The event is set only after the item is in the queue, so whatever it wakes finds the
        // item there.
        _testQueueEvent.Set();
        ShowCurrentTestItem();
    }

    /// <summary>
    /// Records a scored answer with no tone pitch — English-only cards and
    /// cards where pitch analysis failed. Shows at 75% so it reads as a
    /// positive result without implying pitch was measured.
    /// </summary>
    private void EnqueueMissResult(ListCard card)
    {
        DrainAndRunTestQueue();
        AddMissResult(card);
        UpdateCheckingText(TestItemResults.Count);
        _testQueueEvent.Set();
    }

    private void AddMissResult(ListCard card)
    {
        // One label segment per parsed entry, joined with " · ". A card with no parsed entries
        // gives an empty label.
        var label = string.Join(" · ", card.ParsedManChinese.Select(r => r.Simplified.Trim()));
        TestItemResults.Add(new TestItemResult { Label = label, Score = 0.75 });
        // Each unscored answer adds 75 of 100 to the running totals to match the 0.75 score, so
        // two such cards give 150/200.
        _gameScore += 75;
        _gameMaxScore += 100;
        UpdateScoreCaption();
    }

    /// <summary>
    /// Interim "checking…" line shown while mic scoring runs.
    /// </summary>
    private void UpdateCheckingText(int done)
    {
        // Outside the Scoring state this does nothing, so queuing an answer while reading leaves
        // the status line alone.
        if (_gameState == CardGameState.Scoring)
            StatusMessage = _testScoringStatus.Status(_listCards.Count, done, _mic?.IsListening == true);
    }

    [RelayCommand]
    private void DoneReadingTest()
    {
        // This is a millisecond tick count, not wall-clock time, so it stays unaffected by clock
        // changes.
        _testReadingFinishedAt = Environment.TickCount64;
        _timer?.Stop(); // countdown ends with the reading phase
        Debug.WriteLine($"{DiagLog.Now}  DoneReadingTest: scorer queue count={_testQueue.Count} loop={(_testQueueLoop == null ? "NULL" : "alive")} mic={(_mic == null ? "NULL" : (_mic.IsListening ? "LISTENING" : "idle"))}");
        // Not awaited, and it runs before SwitchToScoring. CurrentTestCard may be null here if no
        // card was ever shown.
        _ = _testScorer.FlushTrailingAsync(CurrentTestCard);
        SwitchToScoring();
    }

    private void CancelTest()
    {
        DrainAndRunTestQueue();
        TestItemResults.Clear();
        TestTrend.Clear();
        // With the list empty, CurrentTestCard is null and the progress text reads "0 words".
        _listCards.Clear();
        ScoreItemBookIds.Clear();
        _scoreItemsQueue = null;
        _gameScore = 0;
        _gameMaxScore = 0;
        _cardsPlayed = 0;
        _gameState = CardGameState.NotStarted;
        ActiveCardText = null;
        RecallPrompt = string.Empty;
        RecallProgress = string.Empty;
        RecallScoreLine = string.Empty;
        OnPropertyChanged(nameof(IsTestNotStarted));
        OnPropertyChanged(nameof(IsTestReading));
        OnPropertyChanged(nameof(IsTestPreparing));
        OnPropertyChanged(nameof(IsTestComplete));
        OnPropertyChanged(nameof(HasTestNothingHeard));
        OnPropertyChanged(nameof(TestProgressText));
        OnPropertyChanged(nameof(IsTestRunning));
        OnPropertyChanged(nameof(CanStartTest));
    }

    /// <summary>
    /// Abandon any play-mode loop left running by an earlier Test or Practice
    /// round.
    /// </summary>
    public void CancelActiveTest() => CancelTest();

    #endregion

    /// <summary>Raised to hand a spelling round to the view.</summary>
    public event EventHandler<SpellingPlayRequest>? WritePracticeRequested;

    public bool CanStartWritePractice =>
        SelectedBook != null && CardCount > 0 && !IsTestRunning;

    public bool CanStartWriteTest =>
        SelectedBook != null && CardCount > 0 && !IsTestRunning;

    /// <summary>
    /// Hand the round to the view, which drives the ink sheet: read the
    /// card, imitate its pinyin tones on the strip, then spell the
    /// characters from memory with the characters hidden.
    /// </summary>
    [RelayCommand]
    private void StartWriteTest()
    {
        // The only difference from StartWritePractice is hideCharacters.
        StartSpellingPlay(hideCharacters: true);
    }

    /// <summary>
    /// Spell practice: the same round, but the characters stay on the
    /// sheet — read, imitate, and copy them.
    /// </summary>
    [RelayCommand]
    private void StartWritePractice()
    {
        StartSpellingPlay(hideCharacters: false);
    }
}

public enum WordListMode
{
    Flash,
    Echo,
    RepeatAll
}

public class SectionOption
{
    public int Id { get; init; }
    public string DisplayName { get; init; } = string.Empty;

    public override string ToString() => DisplayName;
}

/// <summary>
/// UI label form of a <see cref="PinyinModeChoice"/>.
/// </summary>
public class PinyinModeOption
{
    public PinyinModeChoice Mode { get; init; }
    public string DisplayName { get; init; } = string.Empty;

    public override string ToString() => DisplayName;
}
