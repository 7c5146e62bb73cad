using CommunityToolkit.Mvvm.ComponentModel;
using AlmeBex.Controls;

namespace AlmeBex.ViewModels;

/// <summary>
/// The UI projection of one reading character - its text (and whether it's a highlightable character or a line
/// break), whether it ends a line, plus the recognition <see cref="State"/> and whether it's selected.
/// This is presentation state only: it isn't persisted.
/// </summary>
public partial class ReadingChar : ObservableObject, IWrapLineBreak
{
    public string Text { get; init; } = null!;
    public bool IsLineBreak { get; init; }
    /// <summary>
    /// The wrap layout reads line breaks through IWrapLineBreak, so it sees the same flag as
    /// IsLineBreak.
    /// </summary>
    bool IWrapLineBreak.IsWrapLineBreak => IsLineBreak;
    public bool IsHighlightable { get; init; }
    public bool EndsLine { get; init; }

    [ObservableProperty]
    private ReadingCharState state;

    [ObservableProperty]
    private bool isSelected;

    /// <summary>The character Read Aloud is on now.</summary>
    [ObservableProperty]
    private bool isKaraokeHighlighted;

    /// <summary>Read Aloud has spoken this character.</summary>
    [ObservableProperty]
    private bool isSpoken;
}
