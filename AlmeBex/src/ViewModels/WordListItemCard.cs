using CommunityToolkit.Mvvm.ComponentModel;

namespace AlmeBex.ViewModels;

/// <summary>
/// A word-list review item rendered as a flip card: the prompt on the front
/// and the full answer on the back. Only the pieces applicable to this item
/// are set; the rest stay null so the front/back text blocks can hide
/// themselves.
/// </summary>
public sealed partial class WordListItemCard : ObservableObject
{
    public required string Text { get; init; }
    public string? Pinyin { get; init; }
    /// <summary>
    /// The flag is set separately from Pinyin. The card's text blocks bind to the Has* flags, not
    /// to the nullable strings, to decide whether to hide.
    /// </summary>
    public bool HasPinyin { get; init; }

    // Said: the tested part of the item.
    public string? SaidText { get; init; }
    public bool HasSaid { get; init; }
    /// <summary>
    /// The said part exactly as typed — original punctuation and spacing, no
    /// diacritic conversion.
    /// </summary>
    public string? SaidRaw { get; init; }

    // Tones: the numeric tones shown under the hanzi.
    public string? ToneText { get; init; }
    public bool HasTones { get; init; }

    // Answer: the full answer shown on the back of the flipped card.
    public string? AnswerText { get; init; }
    public bool HasAnswer { get; init; }
    public required string Emoji { get; init; }
    public required string PointsText { get; init; }

    // The card's audio clip bounds; both null = no clip.
    public double? ClipStart { get; init; }
    public double? ClipEnd { get; init; }
    public bool HasAudio { get; init; }

    /// <summary>
    /// This is the only mutable state on the card. The generated IsPlayingAudio property raises
    /// change notifications while everything else stays init-only.
    /// </summary>
    [ObservableProperty] private bool _isPlayingAudio;
}
