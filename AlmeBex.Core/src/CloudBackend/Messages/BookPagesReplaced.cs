namespace AlmeBex.Core.CloudBackend.Messages;

/// <summary>Tells other views that a book's pages were rewritten together.</summary>
public sealed record BookPagesReplaced(Guid BookId);
