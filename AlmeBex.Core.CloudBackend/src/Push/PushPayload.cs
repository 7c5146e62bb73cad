namespace AlmeBex.Core.CloudBackend.Push;

/// <summary>
/// The notification one reminder invocation delivers, with an optional deep link
/// and extra data.
/// </summary>
public record PushPayload(
    string Title,
    string Body,
    string? DeepLink = null,
    Dictionary<string, string>? Data = null)
{
    /// <summary>
    /// Never null: a null Data argument becomes an empty dictionary, so callers can add entries
    /// directly.
    /// </summary>
    public Dictionary<string, string> Data { get; init; } = Data ?? [];
}
