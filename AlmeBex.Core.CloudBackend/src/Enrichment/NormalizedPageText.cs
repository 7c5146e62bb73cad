namespace AlmeBex.Core.CloudBackend.Enrichment;

/// <summary>
/// One page's text as the text-cleaning function gave it back, with the language it read the page as.
/// <see cref="Succeeded"/> is false when the call failed or came back empty.
/// </summary>
public sealed record NormalizedPageText(bool Succeeded, string? Text, string? Language);
