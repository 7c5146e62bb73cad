namespace AlmeBex.Core.CloudBackend.Data.LocalMirror;

/// <summary>Grants one user visibility of one book.</summary>
public class BookVisibilityEntry
{
    /// <summary>
    /// Together with UserId this forms the key, and each row is one grant.
    /// </summary>
    public Guid BookId { get; set; }
    public Guid UserId { get; set; }
}
