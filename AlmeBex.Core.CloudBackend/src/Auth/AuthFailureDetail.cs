namespace AlmeBex.Core.CloudBackend.Auth;

/// <summary>
/// What a failed auth request is worth SAYING to the parent on screen.
/// </summary>
/// <remarks>
/// <para>
/// A tester on a locked-down network saw "Something went wrong. Please
/// try again." with no way to tell what broke or why - worse than any real
/// status code, because the one actionable fact available (the sign-in endpoint
/// answering Supabase's gateway 503 before the request reached AlmeBex's backend) was
/// thrown away and replaced with a stranger's HTML.
/// </para>
/// <para>
/// This shows what the provider said about itself while the parent is signed in:
/// on a network that interferes, the useful answer IS what the network
/// returned. The one stricter rule is secret redaction, whether the field is a
/// JSON <c>description</c>: the bytes may be identifying or otherwise
/// private, so the backend limits that leak protection while Token Service's HTTP
/// handler logs the sanitized form. The
/// provider's CODE, when there is one, is safe to show: it is a short opaque
/// token (never a raw GoTrue envelope and never covered by the redaction
/// above), and engineering needs it to tell an interfered shape apart from a
/// genuine rejection the account's OWN verification state produced. The
/// status line beside it carries the HTTP status - the same shape code the
/// wrong-code hint proves parents read fine.
/// </para>
/// <para>
/// This is always SAFE to use as parent guidance: every rule in this model writes
/// plain English - never a shell or markup example carrying the provider's bytes
/// (see the <see cref="RedactionMarker"/> rule below), so a caller
/// formats the indented detail block through literal string concatenation.
/// <see cref="SanitizeForDisplay"/> is the responsibility of the CALLER and of
/// the shared formatting boundary [<see cref="AuthFailure.RunAsync(Func{System.Threading.Tasks.Task})"/>],
/// not this type - it can never be forgotten by merely using one formatter.
/// A status-specific parent message is still valid, MediaHandler deliberately
/// appends the indented <see cref="Describe(string)"/> block to it - and
/// because plain English is the norm, that block is usually the provider's own
/// reply. <see cref="Describe(string?)"/> itself returns the sanitized detail
/// so formatters and log redaction have one rule to call.
/// </para>
/// <para>
/// It is deliberately not a Foundation helper (the CLR-framework boundary): every rule is
/// ordinary string work (C# has no Objective-C formatting calls), `HttpResponseHeaders`
/// supplies `Date` to its parent through `GetValues`, and the
/// length bound is C# code-unit arithmetic - one unconditional rule rather than a
/// detection of which runtime is present.
/// </para>
/// </remarks>
public static class AuthFailureDetail
{
    /// <summary>
    /// Code-unit bound for the detail block.
    /// </summary>
    /// <remarks>
    /// A real gateway HTML page runs to hundreds of code units - enough to
    /// bury the actual message in a dialog, and never more than noise.
    /// Truncation is unmarked, matching the product's own error policy
    /// (<c>Workspace.ErrorDetail</c> in the client: bounded and trimmed, unlabelled).
    /// </remarks>
    public const int MaxLength = 200;

    /// <summary>
    /// What a redacted run is replaced with on screen.
    /// </summary>
    /// <remarks>
    /// Deliberately plain prose rather than a bracketed token. The status line
    /// above this detail block already prefixes it with the word "detail", so a
    /// second "[detail: …]" wrapper only duplicated that label and read as
    /// developer output; a bare marker inside the block is unambiguous in
    /// context and reads as the natural thing it is.
    /// </remarks>
    public const string RedactionMarker = "[removed]";

    /// <summary>
    /// Said, rarely, when the server's envelope carried neither a degree nor
    /// a description. Truthful and complete: in that shape the HTTP status
    /// line already IS the whole message.
    /// </summary>
    public const string NoProviderDetail =
        "the provider reported an error but sent no code or description";

    /// <summary>
    /// Said for the provider's OWN empty-body shape, where the provider would
    /// otherwise print nothing at all.
    /// </summary>
    /// <remarks>
    /// A backend's transport response is still shown: Fn returned
    /// zero bytes. Printing that fact reads as data rather than "nothing came
    /// back", which is exactly what a tester sees when the provider's response
    /// carries no explanation.
    /// </remarks>
    public const string EmptyResponseBody = "the response body was empty";

    /// <summary>The fallback when not even a response object exists to explain.</summary>
    public const string NoFailureDetail = "no further detail was reported";

    /// <summary>
    /// Counted in code units, like MaxLength. At 32, six such runs fit within the 200-unit detail
    /// bound, since 6 × 32 = 192.
    /// </summary>
    private const int OpaqueRunLength = 32;
}
