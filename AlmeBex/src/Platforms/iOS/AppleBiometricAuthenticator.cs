/*
 * Asks the user to confirm their identity with the device's biometric sensor and returns a
 * BiometricResult that carries a user-facing message when it fails. The method first turns away
 * platforms below the required OS level. It then asks LocalAuthentication whether biometric
 * evaluation is possible, and if not, maps the reason to a message. Only after that does it start
 * the evaluation and await its callback through a task completion source. Cancelling the token
 * invalidates the context, and the result is then reported as cancelled rather than failed.
 */
using LocalAuthentication;
using Foundation;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.Security;

namespace AlmeBex.Platforms.iOS;

public sealed class AppleBiometricAuthenticator : IBiometricAuthenticator
{
    public async Task<BiometricResult> AuthenticateAsync(string reason, CancellationToken ct)
    {
        // Unavailable is returned only when neither the iOS minimum nor the Mac Catalyst minimum
        // is met.
        if (!OperatingSystem.IsIOSVersionAtLeast(8) && !OperatingSystem.IsMacCatalystVersionAtLeast(13, 0))
            return new BiometricResult(false, "Touch ID isn’t available on this platform.");

        var ctx = new LAContext();
        // RunContinuationsAsynchronously keeps the code after the await from running inline on the
        // framework thread that delivers the callback.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        using var registration = ct.Register(() => ctx.Invalidate());

        // Where Touch ID is not available, say which reason applies.
        static string AvailabilityReason(NSError? evalError)
        {
            // A null error gives code 0, which matches none of the named arms, so it takes the
            // fallback message with "unknown" as the description.
            var touchCode = (LAStatus)(long)(evalError?.Code ?? 0);
            return touchCode switch
            {
                LAStatus.BiometryLockout => "Touch ID is locked — too many failed attempts.",
                LAStatus.BiometryNotEnrolled => "Touch ID isn’t enrolled on this device.",
                LAStatus.BiometryNotAvailable => "This device has no Touch ID hardware.",
                LAStatus.PasscodeNotSet => "No device passcode is set, so Touch ID isn’t available.",
                _ => $"Touch ID isn’t available ({touchCode} {evalError?.LocalizedDescription ?? "unknown"})."
            };
        }

        if (!ctx.CanEvaluatePolicy(LAPolicy.DeviceOwnerAuthenticationWithBiometrics, out var ctxErr))
            return new BiometricResult(false, AvailabilityReason(ctxErr));

        ctx.EvaluatePolicy(LAPolicy.DeviceOwnerAuthenticationWithBiometrics, reason, (success, evalErr) =>
        {
            // evalErr is not read, so every failure cause ends in the same generic message below.
            tcs.TrySetResult(success);
        });

        var succeeded = await tcs.Task;
        // Cancellation is checked after the await, so a cancelled evaluation is reported as
        // cancelled even though the callback delivered false.
        if (ct.IsCancellationRequested)
            return new BiometricResult(false, "Authentication cancelled.");

        return new BiometricResult(succeeded, succeeded ? null : "Authentication failed.");
    }
}
