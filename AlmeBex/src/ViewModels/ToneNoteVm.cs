using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml.Media;

namespace AlmeBex.ViewModels;

/// <summary>
/// One per-character note for a report line - the character it speaks about, then its text and accent colour.
/// Presentation state only (not persisted).
/// </summary>
public class ToneNoteVm : ObservableObject
{
    /// <summary>The character this note is for</summary>
    public string Character { get; init; } = null!;

    /// <summary>The note's text</summary>
    public string Text { get; init; } = null!;

    /// <summary>The note's colour</summary>
    public Brush AccentBrush { get; init; } = null!;
}
