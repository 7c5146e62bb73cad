using System.Collections.Concurrent;

namespace AlmeBex.Infrastructure.AppEvents;

public enum WorkItemStage
{
    Queued,
    Ready,
}

/// <summary>A status-line row: what runs, and the text it shows while signalling, once ready and on error.</summary>
public sealed partial record ReaderStatusWorkItem(
    string Id,
    string Title,
    string? SignalingMessage,
    string? ReadyMessage,
    string? ErrorMessage,
    WorkItemStage Stage = WorkItemStage.Queued,
    WorkItems.YourAppManageSubscription.HasValidSubscriptionRole? Role = null);

public enum WorkItemState
{
    Queued,
    Signaling,
    Signaled,
    Succeeded,
    Failed,
    Unsure,
    Ended,
}

/// <summary>The status line's rows, each from its queueing to its end.</summary>
public sealed class WorkItemLifecycleManager
{
    public static WorkItemLifecycleManager Current { get; } = new();

    private readonly ConcurrentDictionary<string, (ReaderStatusWorkItem Item, WorkItemState State, string? Message)> _rows = new();

    /// <summary>The row's current state and text; null for a row never queued.</summary>
    public (WorkItemState State, string? Message)? this[string id] =>
        _rows.TryGetValue(id, out var row) ? (row.State, row.Message) : null;

    /// <summary>Queues the row, replacing an earlier row of the same id.</summary>
    public void Queue(ReaderStatusWorkItem item) => _rows[item.Id] = (item, WorkItemState.Queued, null);

    public void Signaling(string id) => Move(id, WorkItemState.Signaling, row => row.Item.SignalingMessage);

    public void Signaled(string id) => Move(id, WorkItemState.Signaled, row => row.Item.ReadyMessage);

    public void Succeeded(string id) => Move(id, WorkItemState.Succeeded, row => row.Item.ReadyMessage);

    public void Failed(string id, string message) => Move(id, WorkItemState.Failed, _ => message);

    public void Unsure(string id, string message) => Move(id, WorkItemState.Unsure, _ => message);

    /// <summary>Ends the row as it stands.</summary>
    public void Ended(string id) => Move(id, WorkItemState.Ended, row => row.Message);

    /// <summary>Ends the row with <paramref name="successMessage"/>; a row that had failed runs <paramref name="error"/>.</summary>
    public void End(string id, string? successMessage = null, Action? error = null)
    {
        if (this[id]?.State == WorkItemState.Failed) error?.Invoke();
        Move(id, WorkItemState.Ended, row => successMessage ?? row.Message);
    }

    private void Move(string id, WorkItemState state, Func<(ReaderStatusWorkItem Item, WorkItemState State, string? Message), string?> message)
    {
        if (_rows.TryGetValue(id, out var row)) _rows[id] = (row.Item, state, message(row));
    }
}

public static class ReaderStatusWorkItemIds
{
    public const string SigningOutOfNoLicence = nameof(SigningOutOfNoLicence);
    public const string InitiateWorkIdentifierNoLicence = nameof(InitiateWorkIdentifierNoLicence);
    public const string YourATTSignInCompleted = nameof(YourATTSignInCompleted);
    public const string MemberService = nameof(MemberService);
    public const string YourAppManageSubscription = nameof(YourAppManageSubscription);
    public const string HYPEDAppHandoffStoreKit = nameof(HYPEDAppHandoffStoreKit);
    public const string ReCheckingENTSessionNoLicence = nameof(ReCheckingENTSessionNoLicence);
}

public static class ReaderStatusWorkItems
{
    public static class TrialFlow
    {
        public const string Registering = "Registering";
        public const string Web = "Continuing on the web";

        public static string WebContinues() => "Continued in the app";
    }
}

public static class WorkItems
{
    public static class YourAppManageSubscription
    {
        public enum HasValidSubscriptionRole
        {
            No,
            Yes,
        }
    }
}
