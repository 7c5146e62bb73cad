using System.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml;
using AlmeBex.Core.Spelling;

namespace AlmeBex.ViewModels;

/// <summary>A choice in the repeat-count drop-down; its text is the count, so count converters read it.</summary>
public sealed record RepeatCountOption(int Count)
{
    public string DisplayText => $"{Count}x";

    public override string ToString() => Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

// What SpellingPlayPage.xaml binds: its panes, speed and repeat controls and result rows, read from the play steps.
public sealed partial class SpellingPlayViewModel
{
    private const double SpeedStep = 0.25;
    private const double MinSpeed = 0.25;
    private const double MaxSpeed = 1.75;

    private static readonly string[] LayoutNames =
    [
        nameof(ListName), nameof(CanDoPractice), nameof(NoWordsMarkdown), nameof(ListIntroductionMarkdown),
        nameof(ModeSelectionVisibility), nameof(CurrentMode), nameof(IsDictationLoadFailed), nameof(IsTestLoadFailed),
        nameof(ModeControlsDictationSplitVisibility), nameof(SayIntroSplitVisibility), nameof(SaySummarySplitVisibility),
        nameof(RepeatRowSplitVisibility), nameof(TestIntroSplitVisibility), nameof(WriteIntroSplitVisibility),
        nameof(CanAdvanceToTest), nameof(GinnyInstructions), nameof(GinnySayIndexText), nameof(GinnyInstructionsSummary),
        nameof(FirstWord), nameof(RepeatWord), nameof(WordPractices), nameof(LeftColumWords), nameof(RightColumnWords),
        nameof(IsPracticeCompleteVisibility), nameof(ResultsSplitVisibility), nameof(ResultsSummary), nameof(HasWords),
        nameof(HasUnknownWords), nameof(HasPendingPhotos), nameof(IsPhotoFeedback), nameof(HasAudioReference),
        nameof(DictationFinishVisibility), nameof(DictationActionButtonsVisibility), nameof(IsPracticeComplete), nameof(IsNarating),
        nameof(PlaySpeed), nameof(SpeedDisplayText), nameof(CanDecreaseSpeed), nameof(CanIncreaseSpeed),
        nameof(NarrationPlaysMoreSlowly), nameof(NarrationPlaysSpeedUp), nameof(PauseRepetitionsSeconds),
        nameof(Repetitions), nameof(CanDecrementRepetitions), nameof(CanIncrementRepetitions),
    ];

    // The step, texts and counts the layout members are read from.
    private static readonly HashSet<string> LayoutSources =
    [
        nameof(Step), nameof(ErrorMessage), nameof(BlockedText), nameof(LessonTitle), nameof(ModeHeading),
        nameof(WriteInstructionText), nameof(SayProgressText), nameof(SaySummaryText), nameof(HeadlineText),
        nameof(OverallFeedback), nameof(PhotoInstructionText), nameof(PhotoCount), nameof(IsSaySpeaking),
        nameof(IsDictationPaused), nameof(IsDictationPlaying), nameof(IsDictationAllRead), nameof(SayingSpeedText), nameof(PauseSeconds),
        nameof(SelectedRepetitionOption), nameof(HasSubmittedPhotos), nameof(RepeatWordCount),
    ];

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.PropertyName is { } name && LayoutSources.Contains(name))
            NotifyLayout();
    }

    /// <summary>Re-reads every layout member; also once the words are in, which no source announces.</summary>
    private void NotifyLayout()
    {
        foreach (var layout in LayoutNames)
            base.OnPropertyChanged(new PropertyChangedEventArgs(layout));
    }

    // ----- Heading and mode -----

    public string ListName => HasLessonTitle ? LessonTitle : ModeHeading;

    public bool CanDoPractice => !IsBlocked;

    public string? NoWordsMarkdown => BlockedText;

    /// <summary>Why the list could not be practised, when loading failed.</summary>
    public string? ListIntroductionMarkdown => ErrorMessage;

    public IReadOnlyList<SpellingMode> AvailableModes { get; } = Enum.GetValues<SpellingMode>();

    /// <summary>The mode being played; picking another restarts the list in that mode.</summary>
    public SpellingMode CurrentMode
    {
        get => _request?.Mode ?? SpellingMode.Write;
        set
        {
            if (_request is not { } request || request.Mode == value) return;
            _ = InitializeAsync(request with { Mode = value });
        }
    }

    /// <summary>The mode can be changed on an intro, before anything is played.</summary>
    public Visibility ModeSelectionVisibility =>
        Show(Step is SpellingPlayStep.IntroPick or SpellingPlayStep.TestIntro or SpellingPlayStep.SayRepeatIntroPick);

    public Visibility ModeDropDownVisibility => Visibility.Visible;

    public Visibility ModeListVisibility => Visibility.Collapsed;

    public bool IsDictationLoadFailed => IsTestDictation && ErrorMessage is not null;

    public bool IsTestLoadFailed => IsTestIntro && ErrorMessage is not null;

    // ----- Panes -----

    public Visibility ModeControlsDictationSplitVisibility => Show(IsTestDictation);

    public Visibility SayIntroSplitVisibility => Show(IsSayRepeatIntro);

    public Visibility SaySummarySplitVisibility => Show(IsSayRepeatSummary);

    public Visibility RepeatRowSplitVisibility => Show(IsSayRepeatWord || IsSayRepeatChecking);

    public Visibility TestIntroSplitVisibility => Show(IsTestIntro);

    public Visibility WriteIntroSplitVisibility => Show(IsWriteIntro);

    /// <summary>The words are out (written, or said through): the pane shows them rather than its intro.</summary>
    public bool CanAdvanceToTest => Step is SpellingPlayStep.IntroPractice or SpellingPlayStep.SayRepeatSummary;

    /// <summary>The instruction for the step on screen.</summary>
    public string? GinnyInstructions => Step switch
    {
        SpellingPlayStep.IntroPick or SpellingPlayStep.IntroPractice => WriteInstructionText,
        SpellingPlayStep.TestIntro => RepeatWordCountText,
        SpellingPlayStep.SayRepeatIntroPick or SpellingPlayStep.SayRepeatIntroFade
            or SpellingPlayStep.SayRepeatWord or SpellingPlayStep.SayRepeatSummary => SayProgressText,
        _ => null,
    };

    /// <summary>Set while there is an instruction to show.</summary>
    public string? GinnySayIndexText => GinnyInstructions is null ? null : SayProgressText ?? "";

    public string? GinnyInstructionsSummary => IsSayRepeatSummary ? SaySummaryText : null;

    public string? SwiftyInstructions => null;

    public string? SwiftySayIndexText => null;

    public string? SwiftyInstructionsSummary => null;

    public SpellingHubWord? FirstWord => Words.FirstOrDefault();

    /// <summary>The word being played: the dictation's or the say round's current word.</summary>
    public SpellingHubWord? RepeatWord
    {
        get
        {
            var index = IsTestDictation ? _dictIndex : IsSayRepeatWord || IsSayRepeatChecking ? _sayIndex : 0;
            return index < Words.Count ? Words[index] : Words.LastOrDefault();
        }
    }

    /// <summary>The words before the sheet photo, the marked rows from then on.</summary>
    public System.Collections.IEnumerable WordPractices => IsPhotoCapture || IsResults ? ResultCards : Words;

    public IReadOnlyList<string> LeftColumWords => Words.Take((Words.Count + 1) / 2).Select(w => w.WordText).ToList();

    public IReadOnlyList<string> RightColumnWords => Words.Skip((Words.Count + 1) / 2).Select(w => w.WordText).ToList();

    // ----- Results -----

    public Visibility IsPracticeCompleteVisibility => Show(IsPhotoCapture || IsResults);

    public Visibility ResultsSplitVisibility => Show(IsPhotoCapture || IsResults);

    public string? ResultsSummary => IsResults ? (HasHeadline ? HeadlineText : OverallFeedback) : PhotoInstructionText;

    /// <summary>The results side shows on the photo step (its photo button) and on marked results.</summary>
    public bool HasWords => IsPhotoCapture || (IsResults && ResultCards.Count > 0);

    public bool HasUnknownWords => ResultCards.Any(c => c.IsCorrect is null);

    public bool HasPendingPhotos => HasPhotos;

    /// <summary>The marks came from the photographed sheet.</summary>
    public bool IsPhotoFeedback => HasSubmittedPhotos;

    /// <summary>The words can be read out again as a reference once marked.</summary>
    public bool HasAudioReference => IsResults && (_tts is { IsSupported: true } || _speaker is { HasSpeech: true });

    public Visibility DictationFinishVisibility => Show(Step is SpellingPlayStep.IntroPractice or SpellingPlayStep.Dictation
        or SpellingPlayStep.DictationFade or SpellingPlayStep.SayRepeatWord or SpellingPlayStep.SessionPhoto);

    /// <summary>My word list and Help with spelling show beside the finish button.</summary>
    public Visibility DictationActionButtonsVisibility => DictationFinishVisibility;

    public bool IsPracticeComplete => IsResults || IsSayRepeatSummary;

    public bool IsNarating => IsDictationPlaying || IsSaySpeaking;

    // ----- Speed, pause and repeats -----

    public double PlaySpeed
    {
        get => _sayingSpeed;
        set => SayingSpeed = Math.Clamp(value, MinSpeed, MaxSpeed);
    }

    /// <summary>The speed as a multiplier (e.g. "1.25×"), as the speed slider's tooltip shows it.</summary>
    public string SpeedDisplayText => _sayingSpeed.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) + "×";

    public bool CanDecreaseSpeed => _sayingSpeed > MinSpeed + 0.001;

    public bool CanIncreaseSpeed => _sayingSpeed < MaxSpeed - 0.001;

    public bool NarrationPlaysMoreSlowly => _sayingSpeed < 1;

    public bool NarrationPlaysSpeedUp => _sayingSpeed > 1;

    public double PauseRepetitionsSeconds
    {
        get => PauseSeconds;
        set => PauseSeconds = value;
    }

    public IReadOnlyList<RepeatCountOption> AvailableRepetitions { get; } = [new(1), new(2), new(3)];

    /// <summary>How often each word is read out (and, writing, written).</summary>
    public RepeatCountOption Repetitions
    {
        get => AvailableRepetitions[Math.Clamp(WriteRepetitions, 1, AvailableRepetitions.Count) - 1];
        set
        {
            if (value is null) return;
            SelectedRepetitionOption = RepetitionOptions[Math.Clamp(value.Count, 1, RepetitionOptions.Count) - 1];
            RepeatWordCount = value.Count;
        }
    }

    public bool CanDecrementRepetitions => WriteRepetitions > 1;

    public bool CanIncrementRepetitions => WriteRepetitions < AvailableRepetitions.Count;

    [RelayCommand]
    private void SlowDown() => PlaySpeed = _sayingSpeed - SpeedStep;

    [RelayCommand]
    private void SpeedUp() => PlaySpeed = _sayingSpeed + SpeedStep;

    [RelayCommand]
    private void DecrementRepeat() => Repetitions = AvailableRepetitions[Math.Max(WriteRepetitions - 2, 0)];

    [RelayCommand]
    private void IncrementRepeat() => Repetitions = AvailableRepetitions[Math.Min(WriteRepetitions, AvailableRepetitions.Count - 1)];

    /// <summary>Plays the current word again: the dictation's from its word, otherwise the word shown.</summary>
    [RelayCommand]
    private async Task Play()
    {
        if (IsTestDictation)
            RepeatDictationWord();
        else if (RepeatWord is { } word)
            await SpeakWordAsync(word.WordText, CancellationToken.None);
    }

    /// <summary>A word's button: with no word, starts the pane's round; with a marked row, says its word.</summary>
    [RelayCommand]
    private async Task PlayWord(SpellingResultCard? card)
    {
        if (card is not null)
        {
            await SpeakWordAsync(card.WordText, CancellationToken.None);
            return;
        }
        switch (Step)
        {
            case SpellingPlayStep.IntroPick: StartWrite(); break;
            case SpellingPlayStep.TestIntro: StartTest(); break;
            case SpellingPlayStep.SayRepeatIntroPick or SpellingPlayStep.SayRepeatIntroFade: StartSayRepeat(); break;
            default:
                if (FirstWord is { } first) await SpeakWordAsync(first.WordText, CancellationToken.None);
                break;
        }
    }

    /// <summary>Reads the list out once, word by word, as the reference to check against.</summary>
    [RelayCommand]
    private async Task PlayAudioReference()
    {
        foreach (var word in _words)
            await SpeakWordAsync(word.WordText, CancellationToken.None);
    }

    /// <summary>Finishes the step on screen: the writing, the dictation, the saying, the photos, or the play.</summary>
    [RelayCommand]
    private async Task Complete()
    {
        switch (Step)
        {
            case SpellingPlayStep.IntroPractice: DoneWriting(); break;
            case SpellingPlayStep.Dictation or SpellingPlayStep.DictationFade: FinishDictation(); break;
            case SpellingPlayStep.SayRepeatWord: DoneSpeaking(); break;
            case SpellingPlayStep.SessionPhoto: await SubmitPhotosAsync(); break;
            default: Close(); break;
        }
    }

    private static Visibility Show(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;
}
