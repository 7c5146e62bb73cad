using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using System;
using System.Runtime.CompilerServices;
using Windows.UI;
using AlmeBex.Core.Models.Library;
using AlmeBex.Core.Models.Preferences;
using AlmeBex.Data;
using AlmeBex.Engine;
using AlmeBex.Infrastructure;
using AlmeBex.Services;

namespace AlmeBex.ViewModels;

public partial class CloudBookEditorViewModel : ObservableObject, IReadAloudTransport
{
    /// <summary>
    /// The enclosing class must stay partial: the toolkit generator emits the body, backing field
    /// and change notification for each partial property in this class into another part of the
    /// same class. A generated setter raises PropertyChanging and PropertyChanged only when the new
    /// value differs under the type's default equality. Assigning the value a property already
    /// holds raises no event and runs no change hook.
    /// </summary>
    [ObservableProperty]
    public partial string BookTitle { get; set; }

    [ObservableProperty]
    public partial string BookAuthor { get; set; }

    [ObservableProperty]
    public partial string BookSummary { get; set; }

    [ObservableProperty]
    public partial string BookIsbn { get; set; }

    [ObservableProperty]
    public partial string BookPublisher { get; set; }

    [ObservableProperty]
    public partial string BookPublicationDate { get; set; }

    [ObservableProperty]
    public partial string BookPublisherLocation { get; set; }

    [ObservableProperty]
    public partial string BookEdition { get; set; }

    [ObservableProperty]
    public partial int ContentTypeIndex { get; set; }

    [ObservableProperty]
    public partial int LanguageIndex { get; set; }

    [ObservableProperty]
    public partial string BookSourceFilename { get; set; }

    [ObservableProperty]
    public partial string BookTitleTranslated { get; set; }

    [ObservableProperty]
    public partial string BookAuthorTranslated { get; set; }

    [ObservableProperty]
    public partial string BookSummaryTranslated { get; set; }

    [ObservableProperty]
    public partial string BookPublisherTranslated { get; set; }

    [ObservableProperty]
    public partial string BookPublisherLocationTranslated { get; set; }

    [ObservableProperty]
    public partial string BookEditionTranslated { get; set; }

    [ObservableProperty]
    public partial string CoverImageUrl { get; set; }

    [ObservableProperty]
    public partial string EnrichmentStatus { get; set; }

    [ObservableProperty]
    public partial double ImportProgress { get; set; }

    [ObservableProperty]
    public partial bool IsImportIndeterminate { get; set; }

    /// <summary>
    /// The nullable type lets this hold no id at all, so every reader must handle null before using
    /// it.
    /// </summary>
    [ObservableProperty]
    public partial Guid? CurrentBookId { get; set; }

    [ObservableProperty]
    public partial EditorPageItem? SelectedPage { get; set; }

    [ObservableProperty]
    public partial double EditorFontSize { get; set; }

    /// <summary>
    /// Unlike EditorFontSize, this height is nullable, so null is a separate state from zero.
    /// </summary>
    [ObservableProperty]
    public partial double? EditorImageHeight { get; set; }

    [ObservableProperty]
    public partial string GradeBandText { get; set; }

    [ObservableProperty]
    public partial string GradeComplexityText { get; set; }

    [ObservableProperty]
    public partial string GradeDetailText { get; set; }

    [ObservableProperty]
    public partial OcrEngineOption SelectedOcrEngine { get; set; }

    [ObservableProperty]
    public partial bool ShowSuggestPageDialog { get; set; }

    [ObservableProperty]
    public partial string SuggestPageText { get; set; }

    [ObservableProperty]
    public partial string SuggestPageReason { get; set; }

    [ObservableProperty]
    public partial bool ShowSuggestBookDialog { get; set; }

    [ObservableProperty]
    public partial string SuggestBookTitle { get; set; }

    [ObservableProperty]
    public partial string SuggestBookAuthor { get; set; }

    [ObservableProperty]
    public partial string SuggestBookSummary { get; set; }

    [ObservableProperty]
    public partial string SuggestBookReason { get; set; }

    [ObservableProperty]
    public partial string ScanListWarningMessage { get; set; }

    /// <summary>
    /// Like every bool here, this starts as false until it is first set. Set it from the UI thread
    /// so bound controls receive the change notification safely.
    /// </summary>
    [ObservableProperty]
    public partial bool ShowImportOptionsDialog { get; set; }

    [ObservableProperty]
    public partial bool ImportBookHasBeenRead { get; set; }

    [ObservableProperty]
    public partial bool ImportAcknowledged { get; set; }

    [ObservableProperty]
    public partial ImportPlacementOption SelectedImportPlacement { get; set; }

    [ObservableProperty]
    public partial bool ShowOpenAppSettings { get; set; }

    [ObservableProperty]
    public partial bool ShowDeletePageDialog { get; set; }

    [ObservableProperty]
    public partial bool ShowPageBreakdown { get; set; }

    [ObservableProperty]
    public partial bool IsPageBreakdownOpen { get; set; }

    [ObservableProperty]
    public partial string PageBreakdownOverflow { get; set; }

    /// <summary>
    /// Index properties start at zero, so the first entry of whatever list they select is the
    /// default.
    /// </summary>
    [ObservableProperty]
    public partial int SpeedIndex { get; set; }

    [ObservableProperty]
    public partial bool LoopEnabled { get; set; }

    [ObservableProperty]
    public partial bool EchoEnabled { get; set; }

    [ObservableProperty]
    public partial double EchoGapSeconds { get; set; }

    [ObservableProperty]
    public partial int EchoUnitIndex { get; set; }

    [ObservableProperty]
    public partial bool IsPaused { get; set; }

    [ObservableProperty]
    public partial double PageProgress { get; set; }

    [ObservableProperty]
    public partial double BookProgress { get; set; }

    [ObservableProperty]
    public partial string ReadingPositionText { get; set; }

    [ObservableProperty]
    public partial string ChineseSelection { get; set; }

    [ObservableProperty]
    public partial bool NoChineseVoice { get; set; }

    [ObservableProperty]
    public partial bool VoiceUnavailableOffline { get; set; }

    [ObservableProperty]
    public partial bool ShowInstallVoice { get; set; }

    [ObservableProperty]
    public partial bool ShowMoreVoicesHint { get; set; }

    [ObservableProperty]
    public partial bool IsReading { get; set; }

    [ObservableProperty]
    public partial int KaraokeModeIndex { get; set; }
}
