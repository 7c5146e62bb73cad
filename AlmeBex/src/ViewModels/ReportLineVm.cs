using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml.Media;
using AlmeBex.Assessment;
using AlmeBex.Core.Models;

namespace AlmeBex.ViewModels;

/// <summary>One line of Results: its reference text, accuracy and verdict (<see cref="Verdict"/>/<see cref="Emoji"/>/<see cref="Message"/>/
/// <see cref="AccentBrush"/>), the per-character alignment (<see cref="Units"/>), its word breakdown (<see cref="Words"/>), its
/// per-character <see cref="ToneNotes"/> and the line's span in the recording (<see cref="AudioStart"/>/<see cref="AudioEnd"/>).
/// Presentation state only (not persisted).</summary>
public class ReportLineVm : ObservableObject
{
    public string ReferenceText { get; init; } = null!;
    public double AccuracyPct { get; init; }
    public ReportVerdict Verdict { get; init; }
    public string Emoji { get; init; } = null!;
    public string Message { get; init; } = null!;
    public Brush AccentBrush { get; init; } = null!;
    public ObservableCollection<CharAlignment> Units { get; } = [];

    /// <summary>This line's word-level breakdown - each word's pinyin and English; empty when there is none</summary>
    public ObservableCollection<WordBreakdownVm> Words { get; } = [];
    /// <summary>
    /// This raises no change notification when Words changes, so it only reflects Words as it was
    /// when the binding read it.
    /// </summary>
    public bool HasWords => Words.Count > 0;

    /// <summary>This line's per-character notes</summary>
    public ObservableCollection<ToneNoteVm> ToneNotes { get; } = [];
    public bool HasToneNotes => ToneNotes.Count > 0;
    /// <summary>
    /// Changes to the ToneNotes collection don't raise HasToneNotes, so call this after filling or
    /// clearing it.
    /// </summary>
    public void NotifyToneNotesChanged() => OnPropertyChanged(nameof(HasToneNotes));

    /// <summary>The line's span within its recording - start and end of the speech that produced this result, for the inline Play
    /// (null when there is no audio for it)</summary>
    public TimeSpan? AudioStart { get; set => SetProperty(ref field, value); }
    /// <summary>
    /// Unlike the init-only members, the span raises change notifications, so it can be set after
    /// the line is already shown.
    /// </summary>
    public TimeSpan? AudioEnd { get; set => SetProperty(ref field, value); }

    /// <summary>The accuracy shown in the Results band</summary>
    public string AccuracyText => NoteNotation.Accuracy(AccuracyPct);
}
