namespace AlmeBex.Core.Threading;

/// <summary>
/// A load whose result counts only if no later load has started since: each new load supersedes
/// the one still pending, and a superseded load's result is not published.
/// </summary>
public sealed class LatestOnlyLoad
{
    /// <summary>Bumped by every start and every supersede; a load is the latest only while it still matches.</summary>
    int version;

    /// <summary>The cancellation of the load still pending, if any.</summary>
    CancellationTokenSource? current;

    public bool IsLoading { get; private set; }

    /// <summary>
    /// Supersedes any load still pending.
    /// </summary>
    public void Supersede()
    {
        // The version is bumped before cancelling, so the pending load's finally sees a mismatch
        // and leaves state alone.
        ++this.version;
        this.CancelCurrent();
        this.IsLoading = false;
    }

    void CancelCurrent()
    {
        this.current?.Cancel();
        this.current = null;
    }

    /// <summary>
    /// Runs <paramref name="work"/>, superseding any load still pending, and returns whether its
    /// result is the latest one.
    /// </summary>
    public async Task<LatestOnlyLoadResult<T>> LoadAsync<T>(
        Func<CancellationToken, Task<T>> work)
    {
        this.CancelCurrent();
        var cts = new CancellationTokenSource();
        this.current = cts;
        // Bumping the version here makes any earlier load fail its isLatest check.
        var loadVersion = ++this.version;
        this.IsLoading = true;

        try
        {
            var outcome = await work(cts.Token);
            var isLatest = loadVersion == this.version && !cts.IsCancellationRequested;
            return new LatestOnlyLoadResult<T>(
                isLatest ? LatestOnlyLoadStatus.Published : LatestOnlyLoadStatus.Superseded,
                isLatest ? outcome : default!,
                null);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // Only cancellation of this load's own token is absorbed; an
            // OperationCanceledException from any other source reaches the caller.
            return new LatestOnlyLoadResult<T>(LatestOnlyLoadStatus.Superseded, default!, null);
        }
        finally
        {
            // Only the latest load resets state, so a superseded load cannot clear a newer load's
            // token source or IsLoading.
            if (loadVersion == this.version)
            {
                this.current = null;
                this.IsLoading = false;
            }

            cts.Dispose();
        }
    }
}
