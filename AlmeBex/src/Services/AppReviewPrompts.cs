/*
 * Requests the native review prompt from Settings or after a session. Every request runs under one
 * semaphore. The automatic moments consult LocalAppReviewStore for eligibility and record offered
 * and handled steps around each request. Cancellation of the caller's token propagates, while
 * other failures are logged and, for the Settings action, reported as false.
 */
using Microsoft.Extensions.Logging;
using AlmeBex.Core.Reviews;
using AlmeBex.Core.CloudBackend.Auth;

namespace AlmeBex.Services;

/// <summary>
/// App-level wiring for the native review prompt: the voluntary Settings
/// action, and the two automatic moments after a session (peak review;
/// clean report).
/// </summary>
public sealed class AppReviewPrompts(
    IAppReviewService review,
    LocalAppReviewStore store,
    IAuthService? auth = null,
    ILogger<AppReviewPrompts>? logger = null) : IAppReviewPrompts
{
    private readonly IAppReviewService _review = review;
    private readonly LocalAppReviewStore _store = store;
    private readonly IAuthService? _auth = auth;
    private readonly ILogger<AppReviewPrompts>? _logger = logger;

    // One native prompt flow at a time: concurrent completions would otherwise
    // present the native prompt twice.
    private readonly SemaphoreSlim _oneAtATime = new(1, 1);

    public async Task<bool> RequestFromSettingsAsync(CancellationToken ct = default)
    {
        await _oneAtATime.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var accepted = await _review.RequestReviewAsync(ct).ConfigureAwait(false);
            // Only an accepted request is recorded as handled, so a declined one leaves the
            // voluntary moment open.
            if (accepted)
                _store.RecordHandled(AppReviewMoment.VoluntarySettings);
            return accepted;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Voluntary native review request failed");
            return false;
        }
        finally
        {
            _oneAtATime.Release();
        }
    }

    public async Task MaybeAfterPeakSessionAsync(double? scorePct, CancellationToken ct = default)
    {
        // Never for an unauthenticated user.
        if (_auth is not null)
        {
            // This check applies only when an auth service was supplied; without one, the
            // automatic prompts may still run.
            if (!_auth.IsAuthenticated)
                return;
        }

        await TryAfterPeakAsync(AppReviewMoment.PeakTimeReview, ct).ConfigureAwait(false);
        // With a score of 100 or more, PeakTimeReview is tried and then CleanReport, each taking
        // the lock separately. With 99.5 or null, only PeakTimeReview is tried.
        if (scorePct is >= 100d)
            await TryAfterPeakAsync(AppReviewMoment.CleanReport, ct).ConfigureAwait(false);
    }

    private async Task TryAfterPeakAsync(AppReviewMoment moment, CancellationToken ct)
    {
        await _oneAtATime.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!_store.CanOfferAfterPeak(moment, DateTimeOffset.UtcNow))
                return;
            // Recorded before the request so that a request that throws still counts as offered.
            // RecordHandled follows whenever the request returns, whatever its result.
            _store.RecordOffered(moment);

            await _review.RequestReviewAsync(ct).ConfigureAwait(false);

            _store.RecordHandled(moment);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Automatic native review offer failed");
        }
        finally
        {
            _oneAtATime.Release();
        }
    }
}
