using CommunityToolkit.Mvvm.ComponentModel;
using AlmeBex.Core;
using AlmeBex.Core.Imaging;

namespace AlmeBex.ViewModels;

/// <summary>
/// One word's card on the parent's spelling-session detail page.
/// </summary>
public sealed partial class SpellingDetailWordCard : ObservableObject
{
    // Words longer than this drop their window into the wide row.
    public const int InlineWindowMaxCharacters = 3;

    /// <summary>Add affordance label.</summary>
    public string AddCropName => "Add window";

    /// <summary>The submission this card's result belongs to.</summary>
    [ObservableProperty] public partial Guid SubmissionId { get; set; }

    /// <summary>Label naming the crop-viewer window.</summary>
    public string CropPhotoName { get; }

    /// <summary>
    /// A word of three characters or fewer, such as "cat", keeps its window inline, while "apple"
    /// at five drops it to the wide row. A null word counts as short because the lifted comparison
    /// yields false.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowWindowInline), nameof(ShowWindowWide))]
    public partial string WordText { get; set; }
    /// <summary>
    /// Each Has flag below is its own stored property, not derived from its value. Setting Pinyin,
    /// English, Notes, ComponentFeedback, Suggestion or CropUrl leaves the matching flag unchanged,
    /// so the two must be set together.
    /// </summary>
    [ObservableProperty] public partial string? Pinyin { get; set; }
    [ObservableProperty] public partial bool HasPinyin { get; set; }
    [ObservableProperty] public partial string? English { get; set; }
    [ObservableProperty] public partial bool HasEnglish { get; set; }
    [ObservableProperty] public partial string VerdictEmoji { get; set; }
    [ObservableProperty] public partial string StatusText { get; set; }
    [ObservableProperty] public partial string MarkText { get; set; }
    [ObservableProperty] public partial string? Notes { get; set; }
    [ObservableProperty] public partial bool HasNotes { get; set; }
    [ObservableProperty] public partial string? ComponentFeedback { get; set; }
    [ObservableProperty] public partial bool HasComponentFeedback { get; set; }
    [ObservableProperty] public partial string? Suggestion { get; set; }
    [ObservableProperty] public partial bool HasSuggestion { get; set; }
    [ObservableProperty] public partial bool NeedsParentReview { get; set; }
    [ObservableProperty] public partial bool WasOverridden { get; set; }
    [ObservableProperty] public partial bool CanReview { get; set; }
    [ObservableProperty] public partial double OverrideMark { get; set; }
    [ObservableProperty] public partial string? CropUrl { get; set; }
    [ObservableProperty] public partial bool HasCrop { get; set; }
    [ObservableProperty] public partial string? SheetUrl { get; set; }

    /// <summary>The blob path of the sheet photo the crop came from, or
    /// null when no sheet was saved for the word.</summary>
    [ObservableProperty] public partial string? SheetBlobPath { get; set; }

    /// <summary>The page-photo window, in original-image coordinates.
    /// Null when none.</summary>
    [ObservableProperty] public partial CropRect? CropWindow { get; set; }

    /// <summary>True when the card currently carries a window, whether
    /// shown inline beside the word or dropped to its own line.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowWindowInline), nameof(ShowWindowWide))]
    public partial bool HasWindow { get; set; }

    /// <summary>A longer word's window, dropped into the wide row.</summary>
    public bool ShowWindowWide => IsLongWord && HasWindow;

    /// <summary>True when the word has more characters than fit beside
    /// an inline window.</summary>
    public bool IsLongWord =>
        WordText?.Length > InlineWindowMaxCharacters;

    /// <summary>The window renders inline beside a short word.</summary>
    public bool ShowWindowInline => !IsLongWord && HasWindow;

    // "+" affordance for adding a window to the card.
    [ObservableProperty] public partial bool CanAddWindow { get; set; }

    /// <summary>
    /// IsReportable is likewise set apart from ReportableText and is not kept in step with it.
    /// </summary>
    [ObservableProperty] public partial string? ReportableText { get; set; }
    [ObservableProperty] public partial bool IsReportable { get; set; }
    [ObservableProperty] public partial bool HasAudio { get; set; }
    [ObservableProperty] public partial bool IsPlayingAudio { get; set; }
    [ObservableProperty] public partial bool IsReanalysingAudio { get; set; }
    [ObservableProperty] public partial bool CanReanalyseAudio { get; set; }

    /// <summary>
    /// IsLongWord is computed, so no generated setter raises it; this handler does.
    /// ShowWindowInline and ShowWindowWide are raised by the attribute on WordText instead.
    /// </summary>
    partial void OnWordTextChanged(string value) =>
        OnPropertyChanged(nameof(IsLongWord));

}
