/*
 * Runs native Sign in with Apple and turns the outcome into a NativeAppleCredential or an
 * OAuthFlowException. RequestAppleIdCredentialAsync builds an Apple ID request for email and full
 * name that carries the caller's nonce. On the main thread it wires that request to an
 * AppleAuthHandler, which acts as both delegate and presentation-context provider. The handler
 * pins itself and the controller until one of its two completion callbacks settles the shared task
 * completion source and releases them. The caller awaits that source, and cancellation can also
 * end the wait.
 */
using AuthenticationServices;
using Foundation;
using Microsoft.Extensions.Logging;
using UIKit;
using AlmeBex.Core.CloudBackend.Auth;
using System;

namespace AlmeBex.Platforms.iOS;

public sealed class AppleNativeAuthenticator : INativeAppleAuthenticator
{
    private readonly ILogger<AppleNativeAuthenticator>? _logger;

    public AppleNativeAuthenticator(ILogger<AppleNativeAuthenticator> logger)
    {
        _logger = logger;
    }

    public bool IsSupported { get; } = true;

    /// <summary>
    /// Bridges the authorization controller's Objective-C callbacks to one task completion source;
    /// a new instance is created for each request.
    /// </summary>
    internal sealed class AppleAuthHandler : NSObject,
    IASAuthorizationControllerDelegate, IASAuthorizationControllerPresentationContextProviding
    {
        private readonly TaskCompletionSource<NativeAppleCredential> _tcs;
        private readonly UIWindow _anchor;
        private ASAuthorizationController? _controller;
        /// <summary>
        /// Allocated by Root and freed by Release; IsAllocated shows whether a free is still owed.
        /// </summary>
        private System.Runtime.InteropServices.GCHandle _self;

        public AppleAuthHandler(
            TaskCompletionSource<NativeAppleCredential> tcs,
            UIWindow anchor)
        {
            _tcs = tcs;
            _anchor = anchor;
        }

        public void Root(ASAuthorizationController controller)
        {
            // Keep a strong reference to both this handler and the SIWA controller for the entire
            // asynchronous authorization, so callbacks always invoke methods on a live .NET object.
            _self = System.Runtime.InteropServices.GCHandle.Alloc(this);
            _controller = controller;
        }

        /// <summary>
        /// Disposes the controller and frees the self handle, undoing what Root did; both
        /// completion callbacks call this after settling the task, and the IsAllocated check stops
        /// a second call from freeing the handle twice.
        /// </summary>
        void Release()
        {
            _controller?.Dispose();
            _controller = null;
            if (_self.IsAllocated) _self.Free();
        }

        [Export("presentationAnchorForAuthorizationController:")]
        public UIWindow GetPresentationAnchor(ASAuthorizationController controller)
        {
            return _anchor;
        }

        [Foundation.ExportAttribute("authorizationController:didCompleteWithAuthorization:")]
        public void DidComplete(ASAuthorizationController controller, ASAuthorization authorization)
        {
            // A credential is accepted only if it is an Apple ID credential with both an identity
            // token and a user identifier; anything else fails with NativeAuthenticationFailed.
            if (authorization.GetCredential<ASAuthorizationAppleIdCredential>() is { } siwa &&
                siwa.IdentityToken is not null &&
                siwa.User is not null)
            {
                // Blank name parts are dropped before joining, so a given name with no family name
                // yields that name without a trailing space; if both parts are blank the join
                // yields an empty string, which is passed on as null below.
                var displayName = siwa.FullName is null
                    ? null
                    : string.Join(" ", new[] { siwa.FullName.GivenName, siwa.FullName.FamilyName }
                        .Where(static part => !string.IsNullOrWhiteSpace(part)));

                // IdentityToken arrives as raw bytes and is decoded as UTF-8 to get the token
                // string.
                _tcs.TrySetResult(new NativeAppleCredential(
                    IdToken: new NSString(siwa.IdentityToken, NSStringEncoding.UTF8).ToString(),
                    Subject: siwa.User,
                    Email: siwa.Email,
                    DisplayName: string.IsNullOrEmpty(displayName) ? null : displayName));
            }
            else
                _tcs.TrySetException(new OAuthFlowException(OAuthFlowError.NativeAuthenticationFailed));

            Release();
        }

        [Foundation.ExportAttribute("authorizationController:didCompleteWithError:")]
        public void DidComplete(ASAuthorizationController controller, NSError error)
        {
            // Only the Unknown code maps to NativeAuthenticationFailed; every other code,
            // including user cancellation, becomes RequestFailed with the system's description.
            if (error.Code == (nint)(long)ASAuthorizationError.Unknown)
                _tcs.TrySetException(new OAuthFlowException(OAuthFlowError.NativeAuthenticationFailed));
            else
                _tcs.TrySetException(new OAuthFlowException(
                    OAuthFlowError.RequestFailed,
                    "Apple sign-in failed: " + error.LocalizedDescription));

            Release();
        }
    }

    public async Task<NativeAppleCredential> RequestAppleIdCredentialAsync(string hashedNonce, CancellationToken ct)
    {
        // RunContinuationsAsynchronously keeps the awaiting code from running on the native
        // callback thread inside TrySetResult.
        var tcs = new TaskCompletionSource<NativeAppleCredential>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        // The window lookup and the controller setup run on the main thread;
        // BeginInvokeOnMainThread queues them without blocking, so this method goes on to register
        // cancellation and await.
        UIApplication.SharedApplication.BeginInvokeOnMainThread(() =>
        {
            try
            {
                var anchor = ApplePresentationAnchor.GetResult();
                // Without a window the sheet cannot be anchored, so the flow fails with
                // InvalidConfiguration before any request is built.
                if (anchor.Window is null)
                {
                    tcs.TrySetException(new OAuthFlowException(OAuthFlowError.InvalidConfiguration,
                        "No presentation window is available for Apple sign-in."));
                    return;
                }

                var request = new ASAuthorizationAppleIdProvider().CreateRequest();
                request.RequestedScopes = [ASAuthorizationScope.Email, ASAuthorizationScope.FullName];
                // The nonce is set on the request unchanged; no hashing happens here.
                request.Nonce = hashedNonce;

                var controller = new ASAuthorizationController([request]);
                var handler = new AppleAuthHandler(tcs, anchor.Window);
                controller.Delegate = handler;
                controller.PresentationContextProvider = handler;
                // Root must run before PerformRequests so the handler and controller are already
                // pinned when a callback can arrive.
                handler.Root(controller);

                controller.PerformRequests();
            }
            catch (Exception ex)
            {
                // A failure while building or starting the request faults the task, so the
                // awaiting caller sees it instead of waiting for a callback that will not come.
                _logger?.LogError(ex, "Apple sign-in could not be started");
                tcs.TrySetException(ex);
            }
        });

        // Cancellation completes the task as cancelled; a callback that arrives later finds the
        // task settled, so its TrySet call has no effect, while Release still runs.
        using var registration = ct.Register(() => tcs.TrySetCanceled());

        return await tcs.Task.ConfigureAwait(false);
    }
}
