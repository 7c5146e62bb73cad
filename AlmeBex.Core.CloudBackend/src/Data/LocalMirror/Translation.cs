namespace AlmeBex.Core.CloudBackend.Data.LocalMirror;

/// <summary>A translation of one page's text into one language.</summary>
public class Translation
{
    /// <summary>
    /// Together with LangCode this forms the key, one row per page and language.
    /// </summary>
    public Guid PageId { get; set; }
    public string LangCode { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public DateTimeOffset GeneratedAt { get; set; }
}
