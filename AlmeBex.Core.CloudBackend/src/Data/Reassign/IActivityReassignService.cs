/*
 * Lists the kinds of activity a caller can name, and declares a service that moves one activity,
 * found by kind and id, to another user.
 */
namespace AlmeBex.Core.CloudBackend.Data.Reassign;

public enum ActivityKind
{
    Reading,
    Spelling,
    WordListTest,
    Flashcard,
    Game,
    Listening,
    Oral,
    Recall,
}

/// <summary>Moves an activity to another user.</summary>
public interface IActivityReassignService
{
    bool CanReassign { get; }

    Task ReassignAsync(ActivityKind kind, Guid activityId, Guid targetUserId,
        CancellationToken ct = default);
}
