namespace AlmeBex.Core.CloudBackend.Models;

/// <summary>
/// One recorded turn of an oral-reading session. SessionId always refers to
/// the owning session row.
/// </summary>
public sealed class OralTurn
{
    public OralTurn()
    {
    }

    public Guid   SessionId   { get; set; }
    public int    TurnIndex   { get; set; }
    /// <summary>
    /// Required: null! only quiets the nullable warning, so the creator must set Speaker and Text.
    /// </summary>
    public string Speaker     { get; set; } = null!;
    public string Text        { get; set; } = null!;
    public string? English    { get; set; }
    public string? Gloss      { get; set; }
    public string? AudioPath  { get; set; }
    public string? AsrRoute   { get; set; }
    public int?    DurationMs { get; set; }
    public int     Replays    { get; set; }
    public bool    SlowerUsed { get; set; }
    public bool    EnglishUsed { get; set; }
    public DateTimeOffset CreatedAt { get; set; }

    /// <summary>
    /// Exact, case-sensitive comparison, so a Speaker value differing only in letter case does not
    /// count.
    /// </summary>
    public bool IsJas => Speaker == "jas";
}
