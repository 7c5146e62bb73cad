/*
 * Bridges a gate resolver's outcome to the consent UI. GateAsync hands the work to the UI
 * dispatcher and waits on a TaskCompletionSource, which the dispatched work or the caller's
 * cancellation completes. Prompt outcomes go through the prompt's ProceedIfReadyAsync, and other
 * outcomes pass through unchanged.
 */
using Microsoft.Extensions.Logging;
using AlmeBex.Core.Ai;

namespace AlmeBex.Services;

/// <summary>
/// App-level consent for gate resolvers: on a Prompt outcome, runs the
/// consent dialog on the UI dispatcher and reports whether to proceed.
/// </summary>
public sealed class AiConsentResolver : IAiConsentResolver
{
    private readonly IAiConsentPrompt _prompt;
    private readonly AlmeBex.Core.CloudBackend.Ai.IAiConsentService _consent;
    private readonly ILogger<AiConsentResolver> _logger;

    public AiConsentResolver(IAiConsentPrompt prompt, AlmeBex.Core.CloudBackend.Ai.IAiConsentService consent, ILogger<AiConsentResolver> logger)
    {
        _prompt = prompt;
        _consent = consent;
        _logger = logger;
    }

    /// <summary>
    /// Reads the stored consent without showing any UI.
    /// </summary>
    public Task<StoredAiConsent> ResolveAsync(CancellationToken ct) => _consent.ReadStoredAsync(ct);

    public async Task<AiGateOutcome> GateAsync(AiPurpose purpose, AiGateOutcome outcome, CancellationToken ct)
    {
        // Continuations run asynchronously, so completing the source on the UI thread does not run
        // the awaiting caller's code inline there.
        var tcs = new TaskCompletionSource<AiGateOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);

        var queued = DispatcherProviderShim.Enqueue(async () =>
        {
            try
            {
                tcs.TrySetResult(await GateOnDispatcherAsync(purpose, outcome, ct));
            }
            catch (OperationCanceledException)
            {
                tcs.TrySetCanceled(ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "AI consent gate failed for '{Purpose}'", purpose);
                tcs.TrySetResult(AiGateOutcome.Decline);
            }
        });
        // When the dispatcher refuses the work, the purpose is declined without a dialog.
        if (!queued)
            return AiGateOutcome.Decline;

        // Lets cancellation end the wait even while a dialog is still open. Whichever TrySet call
        // comes first wins.
        await using var reg = ct.Register(() => tcs.TrySetCanceled(ct));
        return await tcs.Task;
    }

    private async Task<AiGateOutcome> GateOnDispatcherAsync(AiPurpose purpose, AiGateOutcome outcome, CancellationToken ct)
    {
        if (outcome != AiGateOutcome.Prompt)
            return outcome;

        var granted = await _prompt.ProceedIfReadyAsync(purpose, xamlRoot: null, ct);
        return granted ? AiGateOutcome.Proceed : AiGateOutcome.Decline;
    }
}
