namespace AlmeBex.Core.Navigation;

/// <summary>
/// The replayable Ask Jas configuration: the unsent draft and whether the conversation
/// history sidebar is showing.
/// </summary>
public sealed record AskJasSelection(string? Draft, bool ShowHistory);
