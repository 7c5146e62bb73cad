namespace AlmeBex.Core.Assistant.Actions;

/// <summary>One executable step of a <see cref="LibraryActionPlan"/>.</summary>
public abstract record LibraryAction
{
    public string Title { get; init; } = string.Empty;

    public string? Detail { get; init; }

    /// <summary>The cover shown beside the step, when it is about one book.</summary>
    public string? CoverPath { get; init; }

    public virtual bool IsDestructive => false;
}

/// <summary>An action on one book.</summary>
public abstract record BookAction(Guid BookId) : LibraryAction;

/// <summary>Creates a reading session.</summary>
public sealed record CreateSessionAction(Guid BookId, Guid ReaderId) : LibraryAction;

/// <summary>Deletes one recorded session.</summary>
public sealed record DeleteSessionAction(Guid SessionId) : LibraryAction
{
    public override bool IsDestructive => true;
}

/// <summary>Sessions the model asked to delete, by what they are, before they are matched to rows.</summary>
public sealed record SessionCleanupRequest(string ActivityKind, Guid? ReaderId = null, DateOnly? Before = null);

/// <summary>A new cover-page code for a book.</summary>
public sealed record CoverCodeRenameRequest(Guid BookId, string NewCode);

/// <summary>Pages to mark (or unmark) as not part of the story.</summary>
public sealed record NonStorySkipRequest(Guid BookId, IReadOnlyList<int> PageNumbers, bool Skip = true);

/// <summary>Gives a book a new title.</summary>
public sealed record RenameBookAction(Guid BookId, string NewTitle) : BookAction(BookId);
