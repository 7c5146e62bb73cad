namespace AlmeBex.Core.CloudBackend.Enrichment;

/// <summary>Payload of a successful <see cref="IBookShareService.ShareAsync"/>.</summary>
/// <param name="BookId">Deep-link pane id (the server's share id / local doc id).</param>
/// <param name="AlreadyShared">True if the book was already on the server and
/// this share was an idempotent no-op rather than a fresh publish.</param>
/// <param name="Title">The shared book's title, for deep-link copy.</param>
public readonly record struct BookShareResult(Guid BookId, bool AlreadyShared, string? Title);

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
