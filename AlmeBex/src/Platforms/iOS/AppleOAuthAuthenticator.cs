/*
 * Launches a browser-based OAuth sign-in and returns the redirect URI that ends the flow.
 * AuthenticateAsync resolves a presentation window and builds the session on the main thread, with
 * Complete as its callback. It then awaits the task completion source, which Complete or a failure
 * to start settles. Complete accepts only callbacks whose scheme matches CallbackScheme; otherwise
 * it maps the session error to an OAuthFlowException. Cancellation asks the main thread to cancel
 * the session, and the wait itself ends at once.
 */
using System.Runtime.CompilerServices;
using AuthenticationServices;
using Foundation;
using Microsoft.Extensions.Logging;
using UIKit;
using AlmeBex.Core.CloudBackend.Auth;

namespace AlmeBex.Platforms.iOS;

/// <summary>
/// Apple implementation of the shared OAuth pipeline's launch edge. The
/// ASWebAuthenticationSession must be retained for the whole lifetime of the flow and run on the
/// main thread, so the session is created on the main thread rather than on whatever thread calls in.
/// </summary>
public sealed partial class AppleOAuthAuthenticator : IOAuthAuthenticator
{
    /// <summary>
    /// RedirectUri is built from this scheme and the session listens for it, so the two must stay
    /// the same value.
    /// </summary>
    private const string CallbackScheme = "com.velbelor.almebex";
    private readonly ILogger<AppleOAuthAuthenticator> _logger;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public AppleOAuthAuthenticator(ILogger<AppleOAuthAuthenticator> logger)
    {
        _logger = logger;
    }

    public string RedirectUri => $"{CallbackScheme}://auth-callback";

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Complete(TaskCompletionSource<Uri> tcs, NSUrl? callbackUrl, NSError? error, string anchorSource)
    {
        var callbackScheme = callbackUrl?.Scheme;
        Console.WriteLine($"[AUTH] ASWebAuthenticationSession callback arrived scheme='{callbackScheme ?? ""}' anchorSource='{anchorSource}'");

        // The scheme is compared case-insensitively; a missing URL or a different scheme is a
        // failure, and the message falls back to "No authorization result." when there is no
        // error.
        if (callbackUrl is not null &&
            string.Equals(callbackScheme, CallbackScheme, StringComparison.OrdinalIgnoreCase))
        {
            tcs.TrySetResult(new Uri(callbackUrl.AbsoluteString!));
        }
        else
            tcs.TrySetException(new OAuthFlowException(MapSessionError(error), $"OAuth flow did not complete: {error?.LocalizedDescription ?? "No authorization result."}"));
    }

    internal sealed class PresentationContextProvider : NSObject, IASWebAuthenticationPresentationContextProviding
    {
        private readonly UIWindow _anchor;

        public PresentationContextProvider(UIWindow anchor)
        {
            _anchor = anchor;
        }

        [Export("presentationAnchorForWebAuthenticationSession:")]
        public UIWindow GetPresentationAnchor(ASWebAuthenticationSession session)
        {
            return _anchor;
        }
    }

    public async Task<Uri> AuthenticateAsync(Uri authUri, CancellationToken ct)
    {
        // The window is resolved before any session exists, so a missing window faults the
        // returned task without anything being shown.
        var anchor = ApplePresentationAnchor.GetResult();
        if (anchor.Window is null)
            throw new OAuthFlowException(OAuthFlowError.InvalidConfiguration,
                "No presentation window is available for the OAuth flow.");

        _logger.LogInformation("Starting ASWebAuthenticationSession (anchor source {AnchorSource})", anchor.Source);

        var tcs = new TaskCompletionSource<Uri>(TaskCreationOptions.RunContinuationsAsynchronously);

        var contextProvider = new PresentationContextProvider(anchor.Window);

        ASWebAuthenticationSession? session = null;

        // The completion handler arrives on an internal queue; the session itself is created and
        // started on the main thread.
        UIApplication.SharedApplication.InvokeOnMainThread(() =>
        {
            session = new ASWebAuthenticationSession(
                new NSUrl(authUri.AbsoluteUri),
                CallbackScheme,
                (callbackUrl, error) => Complete(tcs, callbackUrl, error, anchor.Source));
            session.PresentationContextProvider = contextProvider;

            // If Start returns false, no callback will follow, so the task is failed here with
            // RequestFailed.
            if (!session.Start())
                tcs.TrySetException(new OAuthFlowException(OAuthFlowError.RequestFailed,
                    "The authentication session could not be started."));
        });

        using var registration = ct.Register(() =>
            UIApplication.SharedApplication.BeginInvokeOnMainThread(() => session?.Cancel()));

        try
        {
            // WaitAsync ends the wait with an OperationCanceledException as soon as the token
            // fires, even if the session callback never arrives.
            return await tcs.Task.WaitAsync(ct);
        }
        finally
        {
            // Keeps the session and the context provider reachable until the flow is over, because
            // otherwise only native code would still refer to them.
            GC.KeepAlive(session);
            GC.KeepAlive(contextProvider);
        }
    }
}
