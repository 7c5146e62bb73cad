using Microsoft.Extensions.Logging;

namespace AlmeBex.Core.CloudBackend.Enrichment;

/// <summary>
/// Supabase-backed <see cref="IBookSharingService"/> — calls the
/// <c>almebex-share-book</c> edge function (Phase C2, contract 2). The function
/// does the authorisation + the service-role copy of a book into shared storage;
/// this client only names the book and maps the outcome.
/// </summary>
public sealed class BookSharingService : IBookSharingService
{
    private readonly EdgeFunctionClient _client;
    private readonly ILogger<BookSharingService> _logger;

    public BookSharingService(EdgeFunctionClient client, ILogger<BookSharingService> logger)
    {
        _client = client;
        _logger = logger;
    }

    /// <summary>
    /// Shares one book through the share-book edge function and maps its reply. Only an Ok reply
    /// gives a non-failed result, and it reports the book as already shared when Shared is zero.
    /// </summary>
    public async Task<BookShareResult> ShareBookAsync(
        Guid bookId, Guid readerId, CancellationToken ct)
    {
        // Inherits EdgeFunctionClient's bounded retry (rate-limit Retry-After /
        // 429 / 5xx, connection reset), so a transient gateway error is ridden
        // over instead of failing the share outright. Single-call callers are
        // unaffected: the default retryTransient stays false.
        var response = await _client.InvokeAsync<ShareRequest, ShareResponse>(
            EdgeFunctionNames.ShareBook,
            new ShareRequest { BookId = bookId, ReaderId = readerId },
            ct,
            // Same consent the sync's own fetch leg already measures against (it
            // is the same content leaving the device) — this call exists only to
            // get a book onto shared storage ahead of the next sync's fetch leg.
            aiPurpose: AlmeBex.Core.Ai.AiPurpose.BookContentFetch,
            retryTransient: true);

        // The reason is mapped before Ok is checked because both branches need it. The success
        // result carries it, and whether it is acknowledged picks the failure message.
        var outcome = BookShareOutcomes.MapReason(response.Reason);
        // A 2xx can still carry a refusal — treat it the same as a non-2xx
        // failure rather than surfacing a "shared book".
        return response.Ok
            ? new BookShareResult(response.BookId ?? bookId, response.Shared == 0, response.Title) { Outcome = outcome }
            : BookShareResult.Failed(BookShareOutcomes.Acknowledged(outcome)
                ? $"almebex-share-book returned an impossible response shape "
                  + $"(ok={response.Ok}, reason=\"{response.Reason ?? "null"}\", "
                  + $"bookId={(response.BookId.HasValue ? "set" : "null")})."
                : $"almebex-share-book reported success but an unrecognised share-book outcome \"{outcome}\".");
    }

    private sealed class ShareRequest
    {
        public Guid BookId { get; set; }
        public Guid ReaderId { get; set; }
    }

    /// <summary>
    /// Every field but Ok keeps its default when the reply omits it. A missing Shared counts as
    /// nothing shared, and a missing Reason reaches MapReason as null.
    /// </summary>
    private sealed class ShareResponse
    {
        public bool Ok { get; set; }
        /// <summary>read-by-name: OPTIONAL</summary>
        public int Shared { get; set; } = 0;
        /// <summary>read-by-name: OPTIONAL</summary>
        public Guid? BookId { get; set; } = null;
        /// <summary>read-by-name: OPTIONAL</summary>
        public string? Title { get; set; } = null;
        /// <summary>read-by-name: OPTIONAL</summary>
        public string? Reason { get; set; } = null;
        /// <summary>read-by-name: OPTIONAL</summary>
        public string? Error { get; set; } = null;
        /// <summary>read-by-name: OPTIONAL</summary>
        public int BlobsCopied { get; set; } = 0;
    }
}
