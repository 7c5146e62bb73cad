namespace AlmeBex.Core.Services;

/// <summary>
/// The window of finalized transcript fed back to ASR as context.
/// </summary>
public static class AsrContextWindow
{
}
