namespace AlmeBex.ViewModels;

/// <summary>
/// What the reader profile page is being opened for: your own page
/// (target == your id, everything editable) or another reader's profile
/// (marks-only stub). Carries the flag for an arrival through the auth
/// gate. Null/Any navigation → own page.
/// </summary>
public sealed class ReaderProfileRequest(Guid targetUserId, bool marksOnly = false, bool fromAuthGate = false, int askNumber = 0)
{
    /// <summary>The reader whose profile the page edits.</summary>
    public Guid TargetUserId { get; } = targetUserId;

    /// <summary>
    /// Which ask on the page the button led to, shown as "Ask #n" so a
    /// reply points back at the page.
    /// </summary>
    public int AskNumber { get; } = askNumber;

    /// <summary>
    /// Whether only the reader's marks are shown.
    /// </summary>
    public bool MarksOnly { get; } = marksOnly;

    /// <summary>
    /// Set when the page is reached through the auth gate. Like MarksOnly, it is false unless
    /// passed in.
    /// </summary>
    public bool FromAuthGate { get; } = fromAuthGate;
}
