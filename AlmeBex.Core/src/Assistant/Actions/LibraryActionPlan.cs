namespace AlmeBex.Core.Assistant.Actions;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// One proposed change set: the model's paraphrased summary of its understanding and the
/// actions it wants to take. Immutable; <see cref="Empty"/> means the model had nothing to do.
/// </summary>
public sealed record LibraryActionPlan(string ModelSummary, IReadOnlyList<LibraryAction> Actions)
{
    /// <summary>
    /// Shared instance: empty summary, no actions and no notes, so IsEmpty is true and BookIds is
    /// empty. Being a record, a with-expression on it yields a copy and leaves this instance
    /// untouched.
    /// </summary>
    public static LibraryActionPlan Empty { get; } = new(string.Empty, []);

    /// <summary>
    /// Advisory notes the model raised while deciding what it could and couldn't do.
    /// Shown alongside the plan; never executed.
    /// </summary>
    public IReadOnlyList<string> Notes { get; init; } = [];

    /// <summary>True when the plan contains no executable action. Notes don't count.</summary>
    public bool IsEmpty => Actions.Count == 0;

    /// <summary>Ids of every book any book-level action touches, in plan order, no dupes.</summary>
    public IReadOnlyList<Guid> BookIds => Actions.OfType<BookAction>()
        .Select(a => a.BookId).Distinct().ToArray();

    /// <summary>How many sessions the plan creates, for the review label.</summary>
    public int SessionCount => Actions.Count(a => a is CreateSessionAction);

    /// <summary>True when any action in the plan is destructive.</summary>
    public bool HasDestructiveActions => Actions.Any(a => a.IsDestructive);
}

/// <summary>A plan plus anything the model produced that couldn't be represented, so the UI
/// can show what was dropped instead of silently deleting the intent.</summary>
public sealed record ActionPlanParseResult(
    LibraryActionPlan Plan,
    IReadOnlyList<string> Dropped,
    IReadOnlyList<SessionCleanupRequest>? Cleanups = null,
    IReadOnlyList<CoverCodeRenameRequest>? CoverCodeRenames = null,
    IReadOnlyList<NonStorySkipRequest>? NonStorySkips = null)
{
    /// <summary>
    /// No dropped items, and all three request lists stay null, so every Pending list reads as
    /// empty and AnyPendingResolution is false.
    /// </summary>
    public static ActionPlanParseResult Empty { get; } = new(LibraryActionPlan.Empty, []);
    /// <summary>
    /// Only Dropped counts here; pending cleanups, renames and skips are reported through
    /// AnyPendingResolution instead.
    /// </summary>
    public bool AnyDropped => Dropped.Count > 0;

    /// <summary>Cleanups the model proposed, kept apart from <see cref="Plan"/>; never null.</summary>
    public IReadOnlyList<SessionCleanupRequest> PendingCleanups => Cleanups ?? [];

    /// <summary>Cover-page code renames the model proposed, kept apart from <see cref="Plan"/>;
    /// never null.</summary>
    public IReadOnlyList<CoverCodeRenameRequest> PendingCoverCodeRenames => CoverCodeRenames ?? [];

    /// <summary>Skip-flag operations the model proposed, kept apart from <see cref="Plan"/>;
    /// never null.</summary>
    public IReadOnlyList<NonStorySkipRequest> PendingNonStorySkips => NonStorySkips ?? [];

    /// <summary>True when any pending cleanup, cover-code rename, OR non-story skip request is
    /// awaiting an explicit Apply.</summary>
    public bool AnyPendingResolution =>
        PendingCleanups.Count > 0 || PendingCoverCodeRenames.Count > 0 || PendingNonStorySkips.Count > 0;
}
