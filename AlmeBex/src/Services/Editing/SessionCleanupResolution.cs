using AlmeBex.Core.Assistant.Actions;

namespace AlmeBex.Services.Editing;

/// <summary>
/// Outcome of resolving a <see cref="SessionCleanupRequest"/> against the actual database.
/// One request fans out to many <see cref="DeleteSessionAction"/>s when the criteria match many sessions
/// (e.g. "delete all flashcard sessions this year" → one action per row). <see cref="Notes"/> carries any
/// per-request diagnostic the chat should surface — usually "no sessions matched X" so the user knows
/// nothing happened rather than wondering whether the assistant dropped the request.
/// </summary>
public sealed record SessionCleanupResolution(
    IReadOnlyList<DeleteSessionAction> Deletions,
    IReadOnlyList<string> Notes);
