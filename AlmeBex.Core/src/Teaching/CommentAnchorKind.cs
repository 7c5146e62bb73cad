namespace AlmeBex.Core.Teaching;

/// <summary>What a comment is attached to.</summary>
public enum CommentAnchorKind
{
    Session,
    Book,
    Page,
}
