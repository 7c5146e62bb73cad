using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AlmeBex.ViewModels;

/// <summary>
/// One word in the live practice's word list: the word, its pinyin and its English gloss
/// (all fixed for a word's lifetime), plus the hub-owned pinyin reveal flags and the per-word
/// skip control.
/// </summary>
/// <param name="onSkip">The hub's skip callback, injected for rows that can be skipped; when
/// null the row carries no skip control.</param>
public sealed partial class SpellingHubWord(
    string wordText,
    string? pinyin,
    bool hasPinyin,
    string? english = null,
    bool hasEnglish = false,
    Func<SpellingHubWord, Task>? onSkip = null) : ObservableObject
{
    /// <summary>
    /// When null, CanSkip is false, so none of the three skip forms shows.
    /// </summary>
    private readonly Func<SpellingHubWord, Task>? _onSkip = onSkip;

    /// <summary>A word of a list card: its text, pinyin (typed, else from the pinyin service) and English gloss.</summary>
    public SpellingHubWord(AlmeBex.Core.Text.IPinyinService? pinyin, AlmeBex.Core.Text.ListCard card)
        : this(card.Text, PinyinOf(pinyin, card), !string.IsNullOrWhiteSpace(PinyinOf(pinyin, card)), card.English, !string.IsNullOrWhiteSpace(card.English))
    {
    }

    /// <summary>The card's typed pinyin; without it, the readings the pinyin service's index gives its words.</summary>
    public static string? PinyinOf(AlmeBex.Core.Text.IPinyinService? pinyin, AlmeBex.Core.Text.ListCard card) =>
        !string.IsNullOrWhiteSpace(card.Pinyin) || pinyin is null ? card.Pinyin
            : string.Join(" ", AlmeBex.Core.Text.Lexicon.PinyinIndex.FromService(pinyin).Words(card.Text).Select(w => w.Reading).OfType<string>());

    public string WordText { get; } = wordText;

    /// <summary>The word as shown on a play button.</summary>
    public string DiplayWord => WordText;

    /// <summary>
    /// The word's pinyin; may be null/empty for an English-only lesson.
    /// </summary>
    public string? Pinyin { get; } = pinyin;

    /// <summary>
    /// The word's English gloss; null/empty for a word with no English entry.
    /// </summary>
    public string? English { get; } = english;

    public bool HasEnglish { get; } = hasEnglish;

    /// <summary>
    /// Whether pinyin exists at all, fixed at construction; HasPinyin and ShowRevealPinyin are
    /// false whenever this is false.
    /// </summary>
    public bool HasPinyinText { get; } = hasPinyin;

    /// <summary>
    /// True while the word has pinyin and it is either shown faded or revealed.
    /// </summary>
    public bool HasPinyin => HasPinyinText && (PinyinFaded || PinyinRevealed);

    /// <summary>The reveal pill on the faded cue — exactly while faded.</summary>
    public bool ShowRevealPinyin => HasPinyinText && PinyinFaded;

    /// <summary>
    /// Moves the word from faded to revealed. Afterwards the pill hides and HasPinyin stays true.
    /// </summary>
    [RelayCommand]
    private void RevealPinyin()
    {
        // Only ever from the visible faded cue.
        if (!ShowRevealPinyin)
        {
            return;
        }

        PinyinFaded = false;
        PinyinRevealed = true;
    }

    /// <summary>True while the skip control is usable at all (a skip callback was given).</summary>
    public bool CanSkip => _onSkip is not null;

    /// <summary>
    /// With no callback the command does nothing, matching CanSkip being false.
    /// </summary>
    [RelayCommand]
    private Task Skip() => _onSkip is null
        ? Task.CompletedTask
        : _onSkip(this);

    /// <summary>
    /// Whether a skip of this word is a request (true, the default) or immediate (false).
    /// </summary>
    public bool SkipIsRequest
    {
        get;
        // Init-only, so the skip forms never need a change notice for this flag. At most one of
        // ShowSkip, ShowSkipImmediate and ShowSkipAsk is true at a time.
        init => field = value;
    } = true;

    /// <summary>
    /// The immediate skip form.
    /// </summary>
    public bool ShowSkipImmediate => CanSkip && !SkipPending && !SkipIsRequest;

    /// <summary>
    /// The request skip form.
    /// </summary>
    public bool ShowSkip => CanSkip && !SkipPending && SkipIsRequest;

    /// <summary>
    /// The form shown once a skip of this word is pending.
    /// </summary>
    public bool ShowSkipAsk => CanSkip && SkipPending;

    /// <summary>
    /// Set by the hub: true while a skip of this word is pending.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSkip), nameof(ShowSkipImmediate), nameof(ShowSkipAsk))]
    private bool _skipPending;

    /// <summary>
    /// True while the word's pinyin is shown as a faded cue. Independent of
    /// <see cref="PinyinRevealed"/>.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPinyin), nameof(ShowRevealPinyin))]
    private bool _pinyinFaded;

    /// <summary>
    /// True once this word's own pinyin is showing.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPinyin), nameof(ShowRevealPinyin))]
    private bool _pinyinRevealed;
}

/// <summary>
/// One chip of a live line's banner cadence.
/// </summary>
/// <param name="Text">The chip's accessible text.</param>
/// <param name="Done">True once the chip's outcome exists.</param>
public sealed record SpellingCadenceChip(string Text, bool Done);

/// <summary>
/// One word in the Skipped list; its command un-skips the word through the hub's callback.
/// </summary>
public sealed partial class SkippedWordItem(
    string wordText,
    Func<SkippedWordItem, Task> unskip,
    bool isPending = false) : ObservableObject
{
    private readonly Func<SkippedWordItem, Task> _unskip = unskip;

    public string WordText { get; } = wordText;

    /// <summary>
    /// True while this item is a pending skip.
    /// </summary>
    public bool IsPending { get; } = isPending;

    /// <summary>
    /// Runs the callback for pending and settled items alike; IsPending does not gate it.
    /// </summary>
    [RelayCommand]
    private Task Unskip() => _unskip(this);
}
