namespace AlmeBex.Core.CloudBackend.Auth;

/// <summary>
/// The browser-launch seam the OAuth sign-in drives: launch a sign-in sheet, wait for
/// its outcome, and hand back the callback.
/// Implemented in each platform's own code.
/// </summary>
public interface IOAuthAuthenticator
{
    /// <summary>
    /// The redirect this platform registers — must match the value in the Supabase
    /// redirect allow-list.
    /// </summary>
    string RedirectUri { get; }

    /// <summary>
    /// Launches <paramref name="authorizationUri"/> and returns the redirected callback
    /// URI once the sheet comes back matching <see cref="RedirectUri"/>; a cancellation or
    /// dismissal is reported as a returned <c>null</c>.
    /// </summary>
    Task<Uri?> AuthenticateAsync(Uri authorizationUri, CancellationToken ct = default);
}

/// <summary>
/// Normalized sign-in method names.
/// </summary>
public static class SignInMethods
{
    /// <summary>
    /// These are fixed lower-case strings. Compare against these constants instead of retyping the
    /// literals.
    /// </summary>
    public const string Otp = "otp";
    public const string Password = "password";
    public const string Google = "google";
    public const string Microsoft = "microsoft";
    public const string Apple = "apple";
    /// <summary>
    /// Kept apart from Apple so the native Apple ID controller path stays distinguishable from the
    /// browser-sheet Apple sign-in.
    /// </summary>
    public const string AppleNative = "apple_native";
}

/// <summary>
/// iOS web authentication session failure codes:
/// ASWebAuthenticationSessionError domain com.apple.AuthenticationServices.WebAuthenticationSession;
/// 1 canceledLogin, 2 presentation context not provided, 3 invalid presentation context — the
/// latter two are programming faults and must never read as user cancellation.
/// </summary>
public static class WebSignInSheetDiagnostics
{
    /// <summary>
    /// Read the codes below only when an error carries this domain, since a 1 from another domain
    /// is not a cancellation. Only CanceledLogin maps to CancelledByUser, and 2 and 3 map to
    /// PresentationFailed. The codes are long to match the 64-bit NSError code.
    /// </summary>
    public const string ErrorDomain = "com.apple.AuthenticationServices.WebAuthenticationSession";
    /// <summary>ASWebAuthenticationSessionError.Code.canceledLogin.</summary>
    public const long CanceledLogin = 1;
    /// <summary>No presentation context was provided — programming fault.</summary>
    public const long PresentationContextNotProvided = 2;
    /// <summary>Invalid presentation context — programming fault.</summary>
    public const long PresentationContextInvalid = 3;
}

/// <summary>
/// How an iOS web-auth sheet ended, keeping failures separate from user cancellation.
/// </summary>
public enum WebSignInSheetEnding
{
    /// <summary>The sheet returned a callback URI.</summary>
    Completed,
    /// <summary>An application or scope cancelled the waiting operation.</summary>
    AppCancelled,
    /// <summary>The platform reported that the person cancelled.</summary>
    CancelledByUser,
    /// <summary>The sheet was closed before its presentation request was accepted.</summary>
    ClosedWithoutPresenting,
    /// <summary>The sheet rejected the presenter context rather than ending from a cancellation.</summary>
    PresentationFailed,
    /// <summary>The operation failed before the provider could respond.</summary>
    CouldNotStart,
    /// <summary>The operation failed for a recorded non-cancellation reason.</summary>
    Failed,
}
