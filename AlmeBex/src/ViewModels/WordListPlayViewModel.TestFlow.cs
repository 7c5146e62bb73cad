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

    public bool IsTestNotStarted => TestState == WordListTestState.NotStarted;

    public bool IsTestPreparing => TestState == WordListTestState.Preparing;

    public bool IsTestReading => TestState == WordListTestState.Reading;

    public bool IsTestScoring => TestState == WordListTestState.Scoring;

    public bool IsTestComplete => TestState == WordListTestState.Complete;

    public bool IsTestRunning => TestState != WordListTestState.NotStarted;

    /// <summary>
    /// True only for a finished run in which nothing was heard.
    /// </summary>
    public bool HasTestNothingHeard => TestState == WordListTestState.Complete && TestNothingHeardText.Length > 0;

    /// <summary>
    /// Single progress indicator for Play-mode tests — used both before
    /// the first card (e.g. "3 words · 2 s per word") and during the run
    /// (e.g. "Word 2 of 3 · 15 s left").
    /// </summary>
    public string TestProgressText =>
        IsTestRunning
            ? $"Word {Math.Min(TestItemIndex + 1, _testItems.Count)} of {_testItems.Count} · {SecondsRemaining} s left"
            : $"{(_testItems.Count == 0 ? CardCount : _testItems.Count)} words · {SecondsPerCard} s per word";


    /// <summary>
    /// Starting a test, spelling practice and spelling test share the same guard, so none can begin
    /// while a test is running or paused mid-list.
    /// </summary>
    public bool CanStartTest => SelectedBook != null && CardCount > 0 && !IsTestRunning;

    /// <summary>The card currently being read / scored, or null outside a
    /// test. Lets code address the card by identity rather than by a count
    /// that drifts when a card throws before it is ever captured.</summary>
    private ListCard? CurrentTestCard =>
        IsTestRunning && TestItemIndex < _testItems.Count ? _testItems[TestItemIndex] : null;


    private void ShowCurrentTestItem()
    {
        if (CurrentTestCard is not { } card)
        {
            TestCurrentText = TestCurrentPinyin = TestCurrentEnglish = "";
            return;
        }

        TestCurrentText = card.Text;
        TestCurrentPinyin = card.Pinyin ?? "";
        TestCurrentEnglish = card.English ?? "";
    }

    [RelayCommand]
    private void PauseTest()
    {
        _testPauseRequested = true;
        _testRecordCts?.Cancel();
        IsTestPaused = true;
        // Unlike CancelTest, pausing keeps TestItemIndex, results and the card list, and only
        // returns to NotStarted so CanStartTest can turn true again.
        TestState = WordListTestState.NotStarted;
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
        _scoreChain.Enqueue(item => ScoreTestItemAsync(card, path, item));
        ShowCurrentTestItem();
    }

    /// <summary>
    /// Records a scored answer with no tone pitch — English-only cards and
    /// cards where pitch analysis failed. Shows at 75% so it reads as a
    /// positive result without implying pitch was measured.
    /// </summary>
    private void EnqueueMissResult(ListCard card)
    {
        AddMissResult(card);
        UpdateCheckingText(TestResultItems.Count);
    }

    private void AddMissResult(ListCard card)
    {
        // One label segment per parsed entry, joined with " · ". A card with no parsed entries
        // gives an empty label.
        var label = card.Text.Trim();
        TestResultItems.Add(new TestItemResult { Label = label, Score = 0.75 });
        // Each unscored answer adds 75 of 100 to the running totals to match the 0.75 score, so
        // two such cards give 150/200.
        _pendingResults.Add(new TestItemResult { Label = label, Score = 0.75 });
    }

    /// <summary>
    /// Interim "checking…" line shown while mic scoring runs.
    /// </summary>
    private void UpdateCheckingText(int done)
    {
        // Outside the Scoring state this does nothing, so queuing an answer while reading leaves
        // the status line alone.
        if (TestState == WordListTestState.Scoring)
            TestCheckingText = $"Checking {Math.Min(done + 1, _testItems.Count)} of {_testItems.Count}…";
    }

    [RelayCommand]
    private void DoneReadingTest()
    {
        // This is a millisecond tick count, not wall-clock time, so it stays unaffected by clock
        // changes.
        _testClock.Stop();
        Debug.WriteLine($"DoneReadingTest: scored={_scoreChain.CompletedCount} loop={(_testLoop == null ? "NULL" : "alive")} recording={IsTestRecording}");
        // The current take is stopped and scored; the loop then switches to scoring. CurrentTestCard
        // may be null here if no card was ever shown.
        _testCancelled = true;
        _testRecordCts?.Cancel();
    }

    private void CancelTest()
    {
        _testCancelled = true;
        _testRecordCts?.Cancel();
        _scoreChain.Cancel();
        TestResultItems.Clear();
        _pendingResults.Clear();
        // With the list empty, CurrentTestCard is null and the progress text reads the card count.
        _testItems.Clear();
        TestItemIndex = 0;
        IsTestPaused = false;
        TestState = WordListTestState.NotStarted;
        TestCurrentText = "";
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

/// <summary>Which activity of the word-list player is on screen; <c>Hub</c> shows the chooser.</summary>
public enum WordListMode
{
    Hub,
    Execute,
    FlashCards,
    CardGame,
    Test,
    Recall,
    Leaderboard
}
