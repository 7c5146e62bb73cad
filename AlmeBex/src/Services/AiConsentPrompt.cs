/*
 * Gates on-device AI features behind a consent dialog. EnsureConsentAsync and OfferEnableAsync
 * share one semaphore, so the Explain dialog and the Settings offer never overlap.
 * ProceedIfReadyAsync checks the gate outcome first and takes that lock only when the outcome is
 * Prompt. Enabling writes consent through the consent service, and that service's Changed event
 * clears the per-purpose explained-at map. Cancellation passes on to callers, while any other
 * failure is logged and reported as no consent.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using AlmeBex.Core;
using AlmeBex.Core.CloudBackend.Ai;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.Ai;

namespace AlmeBex.Services;

/// <summary>
/// App-level orchestration of on-device AI consent prompts: an Explain dialog
/// when a purpose needs consent, and <see cref="OfferEnableAsync"/> for
/// explicit Settings actions. One dialog is shown at a time.
/// </summary>
public sealed class AiConsentPrompt : IAiConsentPrompt
{
    private readonly IAiConsentService _consent;
    private readonly ILogger<AiConsentPrompt> _logger;

    // One on-device-AI consent ContentDialog at a time.
    private readonly SemaphoreSlim _oneAtATime = new(1, 1);

    // When each purpose was last explained; forgotten whenever consent changes.
    private readonly Dictionary<AiPurpose, DateTimeOffset> _lastExplained = [];

    public AiConsentPrompt(IAiConsentService consent, ILogger<AiConsentPrompt> logger)
    {
        _consent = consent;
        _logger = logger;
        // The handler stays attached for this object's lifetime, so every consent change the
        // service reports clears both purposes' explained-at entries.
        _consent.Changed += OnChanged;
    }

    private void ForgetExplanations()
    {
        _lastExplained.Remove(AiPurpose.Lexicon);
        _lastExplained.Remove(AiPurpose.Reader);
    }

    private void OnChanged(object? sender, EventArgs e) => ForgetExplanations();

    public async Task<bool> EnsureConsentAsync(AiPurpose purpose, XamlRoot? xamlRoot, CancellationToken ct = default)
    {
        // The wait comes before the try, so a cancellation during the wait throws without reaching
        // the finally, which would otherwise release a slot that was never taken.
        await _oneAtATime.WaitAsync(ct);
        try
        {
            // The outcome is read only once the semaphore is held, so consent stored by an earlier
            // dialog while this call waited is seen here and no second dialog appears.
            var outcome = await _consent.ResolveOutcomeAsync(purpose, ct);
            if (outcome == AiGateOutcome.Proceed)
                return true;
            if (outcome == AiGateOutcome.Queue)
                return false; // Silent model download in progress

            // Any outcome other than Proceed or Queue reaches the dialog, whether it is Prompt or
            // Decline.
            var answer = await ShowExplainDialogAsync(purpose, xamlRoot, ct);
            // Enable is stored, so the next request proceeds without asking again.
            if (answer == AiExplainDialogResult.Enable)
                await _consent.EnableBothAsync(ct);
            // Only Enable counts as consent. Open Settings, Not now or any other dismissal
            // returns false.
            return answer is AiExplainDialogResult.Enable;
        }
        catch (OperationCanceledException)
        {
            // Rethrown so the general catch below does not turn a cancellation into a plain false.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "AI consent prompt failed for '{Purpose}'",
                purpose);
            // A failing dialog or consent write is logged and treated as no consent.
            return false;
        }
        finally
        {
            _oneAtATime.Release();
        }
    }

    /// <summary>
    /// This fast path takes no semaphore. Proceed gives true, and Queue or Decline give false. Only
    /// Prompt goes on to EnsureConsentAsync, which resolves the outcome again under the lock.
    /// </summary>
    public async Task<bool> ProceedIfReadyAsync(AiPurpose purpose, XamlRoot? xamlRoot, CancellationToken ct = default)
    {
        var outcome = await _consent.ResolveOutcomeAsync(purpose, ct);
        if (outcome != AiGateOutcome.Prompt)
            return outcome == AiGateOutcome.Proceed;

        return await EnsureConsentAsync(purpose, xamlRoot, ct);
    }

    /// <summary>
    /// Ignores the gate outcome and always shows the offer, but waits on the same semaphore so it
    /// never overlaps an Explain dialog.
    /// </summary>
    public async Task<bool> OfferEnableAsync(XamlRoot? xamlRoot, CancellationToken ct = default)
    {
        await _oneAtATime.WaitAsync(ct);
        try
        {
            var answer = await ShowEnableDialogAsync(xamlRoot, ct);
            if (answer != AiOfferDialogResult.EnableBoth)
                return false;

            await _consent.EnableBothAsync(ct);
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "AI enable-offer prompt failed");
            return false;
        }
        finally
        {
            _oneAtATime.Release();
        }
    }

    /// <summary>
    /// HasNativeAccountSheet picks the wording. The last arm covers Lexicon without that flag and
    /// any other purpose.
    /// </summary>
    private async Task<AiExplainDialogResult> ShowExplainDialogAsync(AiPurpose purpose, XamlRoot? xamlRoot, CancellationToken ct)
    {
        // The copy names the modality by device.
        var pitch = purpose switch
        {
            AiPurpose.Reader when PlatformCapabilities.Auth.HasNativeAccountSheet =>
                "Reader image summary and evaluation run on-device: your notes and cropped images stay on this device.",
            AiPurpose.Reader =>
                "Reader image summary and evaluation run through Apple Intelligence on this device: your notes and cropped images stay on this device.",
            AiPurpose.Lexicon when PlatformCapabilities.Auth.HasNativeAccountSheet =>
                "Audio transcription and explanations run on-device: nothing you say leaves this device.",
            _ =>
                "Audio transcription and explanations run through Apple Intelligence on this device: nothing you say leaves this device.",
        };
        // A null xamlRoot falls back to the main window's root. AiConsentResolver relies on this
        // because it always passes null.
        var dialog = new ContentDialog
        {
            Title = "Enable on-device AI",
            Content = pitch,
            PrimaryButtonText = "Enable",
            SecondaryButtonText = "Open Settings",
            CloseButtonText = "Not now",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = xamlRoot ?? MainWindow.Instance?.Content?.XamlRoot,
        };

        var result = await dialog.ShowAsync();
        // Primary maps to Enable, Secondary to OpenSettings, and a close or any other dismissal to
        // NotNow.
        return result switch
        {
            ContentDialogResult.Primary => AiExplainDialogResult.Enable,
            ContentDialogResult.Secondary => AiExplainDialogResult.OpenSettings,
            _ => AiExplainDialogResult.NotNow,
        };
    }

    private async Task<AiOfferDialogResult> ShowEnableDialogAsync(XamlRoot? xamlRoot, CancellationToken ct)
    {
        // The title and body switch on the same capability flag as the Explain copy.
        var dialog = new ContentDialog
        {
            Title = PlatformCapabilities.Auth.HasNativeAccountSheet
                ? "Enable on-device AI?"
                : "Enable Apple Intelligence?",
            // The copy names both purposes and the modality by device.
            Content = PlatformCapabilities.Auth.HasNativeAccountSheet
                ? "Enable AlmeBex's on-device AI for transcription and explanations. Requires a premium plan. Nothing you say leaves this device."
                : "Enable AlmeBex's Apple Intelligence features for transcription and explanations. Requires a premium plan. Nothing you say leaves this device.",
            PrimaryButtonText = "Enable",
            CloseButtonText = "Not now",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = xamlRoot ?? MainWindow.Instance?.Content?.XamlRoot,
        };

        var result = await dialog.ShowAsync();
        // Only the primary button counts; closing or dismissing gives NotNow.
        return result == ContentDialogResult.Primary ? AiOfferDialogResult.EnableBoth : AiOfferDialogResult.NotNow;
    }
}
