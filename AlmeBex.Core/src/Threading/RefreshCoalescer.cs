namespace AlmeBex.Core.Threading;

/// <summary>
/// Coalesces UI-thread refresh requests: the first request runs (each run on the caller's thread, so store
/// reads stay single-threaded), then at most one more refresh is queued to follow if requests arrived while
/// a refresh was running.
/// </summary>
public sealed class RefreshCoalescer
{
    private readonly SemaphoreSlim gate = new(1, 1);
    private volatile bool pending;

    public async Task RequestAsync(Func<Task> refresh)
    {
        ArgumentNullException.ThrowIfNull(refresh);
        // This is set before waiting so a refresh already running loops once more. A caller that
        // then finds it cleared returns without refreshing again.
        pending = true;
        // ConfigureAwait(true) keeps every refresh on the caller's context.
        await gate.WaitAsync().ConfigureAwait(true);
        try
        {
            while (pending)
            {
                // This is cleared before the refresh, so requests made during it queue exactly one
                // more pass.
                pending = false;
                await refresh().ConfigureAwait(true);
            }
        }
        finally
        {
            gate.Release();
        }
    }
}
