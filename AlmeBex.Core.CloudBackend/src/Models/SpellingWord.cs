using AlmeBex.Core.Spelling;

namespace AlmeBex.Core.CloudBackend.Models;

/// <summary>One word in a <see cref="SpellingSession"/>'s authoritative snapshot — frozen at
/// session creation from the book (kids persist it under their own OS session; the backend only
/// ever transports it). POCO mirror of SpellingWordEntity.</summary>
public class SpellingWord
{
    public Guid Id { get; set; }
    /// <summary>
    /// Position in the frozen snapshot; the snapshot never changes after the session is created.
    /// </summary>
    public int Ordinal { get; set; }
    public string WordText { set; get; } = "";
    /// <summary>
    /// Both optional, so a word with only WordText is a valid entry.
    /// </summary>
    public string? Pinyin { set; get; }
    public string? English { set; get; }
    /// <summary>Whether the word's mark waits for a parent's check.</summary>
    public bool NeedsReview { set; get; }
    /// <summary>What the reader says they meant to write, given on a sheet review.</summary>
    public string? ReaderReviewMeaningNote { set; get; }
    /// <summary>Whether the word's part of the sheet has been looked at again.</summary>
    public bool AreaReviewCompleted { set; get; }
}
