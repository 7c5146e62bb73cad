namespace AlmeBex.Core.CloudBackend.Assistant;

public interface IHostedAssistantService
{
    bool IsConfigured { get; }

    /// <summary>
    /// The parameters after ct are optional as well. Callers set clientActions, deviceContext or
    /// attachmentIds by name so they need not pass ct positionally.
    /// </summary>
    Task<HostedAssistantReply> SendAsync(
        string conversationId,
        string message,
        string? mode = null,
        IProgress<string>? onDelta = null,
        CancellationToken ct = default,
        string? clientActions = null,
        string? deviceContext = null,
        IReadOnlyList<string>? attachmentIds = null);

    /// <summary>
    /// Attachments are addressed per conversation. Downloading one later needs the same
    /// conversationId as well as its attachment id.
    /// </summary>
    Task<HostedUploadResult> UploadAttachmentAsync(
        string filePath, string? conversationId = null, CancellationToken ct = default);

    Task<HostedAttachmentContent> DownloadAttachmentAsync(
        string conversationId, string attachmentId, CancellationToken ct = default);

    /// <summary>
    /// A conversation's full turn transcript, oldest first - the same history the
    /// cloud backend owns and keeps context against. Chat.lib fetches it when this device
    /// shows a conversation a DIFFERENT device wrote: v1 has nothing to store it locally and
    /// nothing that looks there. Empty when the conversation does not exist or is
    /// anyone else's - the request runs as the signed-in client, so PostgREST returns its own
    /// answer.
    /// </summary>
    Task<IReadOnlyList<HostedConversationTurn>> GetConversationAsync(
        string conversationId, CancellationToken ct = default);

    /// <summary>
    /// The signed-in account's conversations across every device, newest first - the source of
    /// the history drawer's cloud list, because v1 listed the local mirror and the mobile app
    /// kept a second list in its own preferences. The hosted backend writes titles (symmetric
    /// with the mobile app) and the per-book sessions projection, so a chat begun elsewhere is
    /// both listable and reopenable here, and nothing can fixate on a stale local cache.
    /// </summary>
    Task<IReadOnlyList<HostedConversationSummary>> ListConversationsAsync(
        int limit = 50, CancellationToken ct = default);

    /// <summary>
    /// Renames a conversation in the cloud so other devices see the new title after they refresh.
    /// The request runs as the signed-in client, so the update - and the mobile trigger's sibling
    /// projection - is scoped by the caller's own family. PostgREST answers 200 with an empty
    /// array when no row matched (another account's conversation, or the row died concurrently);
    /// that is an honest "didn't land" rather than an error, so a caller can keep a local rename
    /// for THIS device while reporting a cross-device failure.
    /// </summary>
    Task<bool> RenameConversationAsync(
        string conversationId, string title, CancellationToken ct = default);

    /// <summary>
    /// Returns bool like RenameConversationAsync, where false means no row matched rather than an
    /// error.
    /// </summary>
    Task<bool> DeleteConversationAsync(
        string conversationId, CancellationToken ct = default);
}
