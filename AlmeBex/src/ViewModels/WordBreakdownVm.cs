using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml.Media;

namespace AlmeBex.ViewModels;

/// <summary>
/// One word's breakdown for a report line: the word's <see cref="Pinyin"/> over its <see cref="English"/> when
/// it's been translated, the plain <see cref="Word"/> when it hasn't. Presentation state only (not persisted).
/// </summary>
public class WordBreakdownVm : ObservableObject
{
    public string Word { get; init; } = null!;
    public string? Pinyin { get; init; }
    /// <summary>
    /// Only null counts as missing here, so an empty pinyin string still shows the
    /// pinyin-over-English layout.
    /// </summary>
    public bool HasPinyin => Pinyin != null;
    public string? English { get; init; }
    public bool HasEnglish => English != null;

    /// <summary>The cell's foreground.</summary>
    public Brush Brush { get; init; } = null!;

    /// <summary>The cell's optional accent colour.</summary>
    public Brush? Tint { get; init; }

    /// <summary>The cell's text decorations</summary>
    public Windows.UI.Text.TextDecorations Decorations { get; init; }

    /// <summary>True for a word written in Chinese characters</summary>
    public bool UsesCharacterScript { get; init; }

    /// <summary>True when the learner can hear this cell, so the cell's speak control appears</summary>
    public bool CanSpeak { get; init; }

    /// <summary>The learner's recorded speech for this word within its line - start and end (null when there is none)</summary>
    public TimeSpan? AudioStart { get; init; }
    public TimeSpan? AudioEnd { get; init; }
    /// <summary>
    /// Only AudioStart is tested, so a word with a start but no AudioEnd still counts as having
    /// audio.
    /// </summary>
    public bool HasAudio => AudioStart != null;
}
