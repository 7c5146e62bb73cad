namespace AlmeBex.Core.CloudBackend.Auth;

/// <summary>
/// Apple's <c>ASAuthorizationError</c> cases (iOS/macOS 13+; visionOS 1+),
/// mirrored as literals because <see cref="AppleAuthorizationDetail"/> is
/// portable and owns no AuthenticationServices binding.
/// </summary>
public static class AppleAuthorizationErrors
{
    /// <summary>Surfaced as <c>NSError.Domain</c>.</summary>
    public const string ErrorDomain =
        "com.apple.AuthenticationServices.AuthorizationError";

    /// <summary>
    /// Codes count only when paired with ErrorDomain, matched ordinally and case-sensitively. The
    /// same number under any other domain is treated as not Apple and maps to Unexpected.
    /// </summary>
    public const long Unknown = 1000;
    /// <summary>
    /// The sheet's swipe-dismiss handler emits this same domain and code, so by code alone a swipe
    /// cannot be told apart from the Cancel button. Both fall through to email sign-in.
    /// </summary>
    public const long Canceled = 1001;
    public const long InvalidResponse = 1002;
    public const long NotHandled = 1003;
    /// <summary>
    /// Apple's genuine Failed maps to Unexpected and is never silenced as a cancel. The presenter's
    /// synthetic dismiss borrows this number and is routed to the email fallback instead, never to
    /// MapNativeAppleFailure.
    /// </summary>
    public const long Failed = 1004;
    /// <summary>
    /// This is the not-interactive case that the Unavailable outcome covers, which sends the user
    /// to the email or browser path.
    /// </summary>
    public const long NotInteractive = 1005;
}

/// <summary>
/// How an Apple authorization outcome splits between "say nothing" and
/// "fall through to email" (lead decision, Apple sign-in finalization).
/// </summary>
/// <remarks>
/// Named because the platform's <c>UIAdaptivePresentationControllerDelegate</c>
/// sheet-swipe handler emits the SAME domain/code the native authorization
/// sheet's own Cancel button does - the delegate answers that shape rather than
/// formatting its own (<c>IosAppleAuthorizationPresenter</c>.<c>PresentationControllerDidDismiss</c>).
/// In the product's one fallback direction - a native Apple sheet on a browser-only
/// build - a swipe-dismiss therefore falls through to the email sheet as if the
/// user had cancelled Apple Cancel: the sheet's own lifecycle notifications do
/// not report that, and rebinding the delegate did not trigger it, so the false
/// negative direction stands. The swipe itself is owned BY the presenter rather
/// than left racing the provider callback behind a prebind guess, so it brackets
/// an idempotent fall-through helper
/// (<c>IosAppleAuthorizationPresenter</c>.<c>BeginSheetDismissal</c>/
/// <c>FallBackOnceIfEnabled</c>) that marks sheet-dismiss
/// activity for the whole presenting process (the lifecyclePolicy decision's
/// consumers do not know which app instance emitted it - one is enough) and
/// falls through at most once - late provider callbacks and repeated swipe
/// interactions are then no-ops. Failed is the one branch where the two
/// senders diverge: Apple's own Failed case is a real signature fetch failure
/// this policy calls <see cref="Unexpected"/> (surface plus a sanitized log
/// line, never a native fallback), but the mirrored swipe-dismiss idiom borrows
/// the case number for a synthetic UIKit dismiss that actually means "this app
/// handed itself to the system browser", and the presenter ROUTES that case to
/// the same email fallback <see cref="Canceled"/> uses - never
/// <see cref="MapNativeAppleFailure"/>, which still exists for any caller that
/// knowingly means real Failed.
/// <para>
/// That routing rule keeps this synthetic idiom alive while Apple's own Failed
/// case keeps its real treatment, so a genuine assertion/signature failure can
/// never be swallowed as a cancellation. It is judged without Foundation (the
/// CLR-framework boundary): the domain is matched as
/// one case-sensitive Ordinal pair, and the numeric cases are Apple's
/// published constants. A domain OR code that cannot be proven means not-Apple ->
/// <see cref="Unexpected"/> with a log line, which is the safe default: a genuine
/// user cancel that cannot be proven to be Apple's matters far less than a real
/// provider failure going silent.
/// </para>
/// </remarks>
public enum AppleAuthorizationOutcome
{
    /// <summary>
    /// The user dismissed the sheet (or tapped the sheet's own Cancel) -
    /// nothing else to show them.
    /// </summary>
    Canceled,

    /// <summary>
    /// Not interactive, not configured, or can't be sent - the email or
    /// browser path is the way in.
    /// </summary>
    Unavailable,

    /// <summary>
    /// Apple itself failed in a way that deserves a log line but not a
    /// native fallback.
    /// </summary>
    Unexpected,
}
