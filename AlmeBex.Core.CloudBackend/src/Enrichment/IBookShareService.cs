namespace AlmeBex.Core.CloudBackend.Enrichment;

/// <summary>Payload of a successful <see cref="IBookShareService.ShareAsync"/>.</summary>
/// <param name="BookId">Deep-link pane id (the server's share id / local doc id).</param>
/// <param name="AlreadyShared">True if the book was already on the server and
/// this share was an idempotent no-op rather than a fresh publish.</param>
/// <param name="Title">The shared book's title, for deep-link copy.</param>
public readonly record struct BookShareResult(Guid BookId, bool AlreadyShared, string? Title)
{
    /// <summary>The share function's outcome, one of <see cref="BookShareOutcomes"/>.</summary>
    public string Outcome { get; init; } = BookShareOutcomes.Shared;

    /// <summary>Why the share failed; null when it did not.</summary>
    public string? Error { get; init; }

    public bool IsFailed => Error is not null;

    public static BookShareResult Failed(string error) =>
        new(Guid.Empty, false, null) { Outcome = BookShareOutcomes.Failed, Error = error };
}

/// <summary>The outcomes the share-book function reports in its <c>reason</c>.</summary>
public static class BookShareOutcomes
{
    public const string Shared = "shared";
    public const string AlreadyShared = "already_shared";
    public const string Failed = "failed";

    private static readonly string[] Known = [Shared, AlreadyShared];

    /// <summary>A reason as sent (any case); a missing one counts as a plain share.</summary>
    public static string MapReason(string? reason) =>
        string.IsNullOrWhiteSpace(reason) ? Shared : reason.Trim().ToLowerInvariant();

    /// <summary>Whether the outcome is one this client knows.</summary>
    public static bool Acknowledged(string outcome) => Known.Contains(outcome);
}

/// <summary>
/// Typed failure from the <c>book-share-create</c> edge function. A policy refusal
/// (metered / wrong document kind / not text-ready) carries a machine
/// <see cref="RefusalCode"/> the UI maps to a precise message telling the user
/// what to change — the toast is copy, not the signal. A transport/auth failure
/// leaves <see cref="RefusalCode"/> <see langword="null"/> and throws with the
/// status + raw body.
/// </summary>
public sealed class BookShareException : Exception
{
    /// <summary>Machine code from the edge function's
    /// <c>{ refusal, args? }</c> body (e.g. <c>book_not_text_ready</c>,
    /// <c>book_not_document</c>), or <see langword="null"/> for a non-refusal failure.</summary>
    public string? RefusalCode { get; }

    /// <summary>Display args for <see cref="RefusalCode"/> — e.g.
    /// <c>book_not_text_ready</c> → <c>{ state }</c> for a locale-mapped label —
    /// or <see langword="null"/> when the refusal carries no args.</summary>
    public IReadOnlyList<string>? RefusalArgs { get; }

    /// <summary>True when the function returned a deterministic refusal (read it
    /// as a message); false for a generic/throw-shaped failure.</summary>
    public bool IsServerRefusal { get; }
}
