namespace AlmeBex.Core.Services;

/// <summary>
/// A chain of "rescore expectation / align / load results" steps that run one at a time, in submission
/// order, and cancel cleanly — the serialization every expectation-revealed reflow gets.
///
/// A lone <see cref="System.Threading.CancellationTokenSource"/> is not enough: cancel-then-create runs the
/// new rescore concurrently with the cancelled one, and two work items racing the observable results
/// collection showed up on device as a crash inside the UI view model. Two races in the lock-based
/// predecessors: appending links outside the lock let a concurrent trimmer throw on a
/// half-linked tail and a benign wrap-around start a new root; and the "superseded" flag was a bare bool a
/// newer item could reset before the older item reconciled. Appends now hold the lock, supersession is a
/// monotonic WORK ITEM GENERATION tied to the cancellation token (a bool whose only writer is Cancel() would
/// be a dead flag next to that token's IsCancellationRequested), and each item publishes its
/// completion onto the link SYNCHRONOUSLY before completing the task handle a caller awaits, so no reader of
/// the handle can observe an item as unfinished.
/// </summary>
public sealed class SequentialScoreChain
{
    private readonly object gate = new();
    private readonly Action<int>? onItemCompleted;
    private readonly Action<Exception>? onItemFaulted;
    /// <summary>
    /// Tail of the chain; each new item awaits it, so items run strictly one after another.
    /// </summary>
    private Task head;
    /// <summary>
    /// Every item enqueued since the last Cancel shares this source's token.
    /// </summary>
    private CancellationTokenSource current;
    /// <summary>Every chain item is numbered; Cancel() advances the number, superseding older items.</summary>
    private int generation;
    /// <summary>
    /// Written with Interlocked and read with Volatile, since readers sit on other threads.
    /// </summary>
    private int completedCount;

    public SequentialScoreChain(Action<int>? onItemCompleted = null, Action<Exception>? onItemFaulted = null)
    {
        this.onItemCompleted = onItemCompleted;
        this.onItemFaulted = onItemFaulted;
        head = Task.CompletedTask;
        current = new CancellationTokenSource();
    }

    /// <summary>Current supersession generation, readable at any time — cross-thread decisions key off this number.</summary>
    public int Generation
    {
        get
        {
            lock (gate)
            {
                return generation;
            }
        }
    }

    /// <summary>Completions published so far, readable on any thread — the expectation overlay reads
    /// this against <see cref="Generation"/> to decide whether the list still holds the newest expectation
    /// without asking the run scheduler.</summary>
    public int CompletedCount => Volatile.Read(ref completedCount);

    /// <param name="work">
    /// Runs in order on the chain. An item a newer item supersedes — before it starts, mid-pass (the OCR
    /// session calls back per run), or late (a detached chain task whose PerformOcr already returned also
    /// sees its token trip) — must NEVER invoke its callback, which wires shared state (hydration, results
    /// persistence) to that item's now-stale VOCABULARY. It throws OperationCanceledException instead.
    /// </param>
    public void Enqueue(Func<ScoreChainItem, Task> work)
    {
        // Capture-and-link atomically: reading Head then linking inside one lock stops a concurrent trimmer
        // from throwing on the half-linked tail and a benign wrap-around from starting a new root. If no
        // one awaits the handle, a fault in work is the caller's to observe — never swallow it unawaited.
        lock (gate)
        {
            var prior = head;
            // Generation and token are taken together under the lock, so an item's token is always
            // the one Cancel trips when it moves past that generation.
            var item = new ScoreChainItem(this, generation, current.Token);
            // If prior has already finished, work starts on this thread with the lock still held,
            // running until its first incomplete await.
            head = RunAsync(work, prior, item);
        }
    }

    /// <param name="work">Synchronous variant — wraps the body; still runs in order, still observes the token.</param>
    public void Enqueue(Action<ScoreChainItem> work) => Enqueue(item =>
    {
        // A throw here still lands inside RunAsync's try and is handled like an async fault.
        work(item);
        return Task.CompletedTask;
    });

    /// <summary>
    /// Cancels everything in flight and advances the generation that supersedes it — later enqueues are
    /// unaffected, so the chain stays usable. Never disposes the old source: that risks cancellation callbacks.
    /// </summary>
    public void Cancel()
    {
        lock (gate)
        {
            // Both steps hold the lock, so a Generation reader never sees one without the other.
            generation++;
            current.Cancel();
            // Fresh source so items enqueued after this get an uncancelled token.
            current = new CancellationTokenSource();
        }
    }

    /// <summary>
    /// With no handler, a fault stops here unreported.
    /// </summary>
    private void ReportFault(Exception ex) => onItemFaulted?.Invoke(ex);

    private async Task RunAsync(Func<ScoreChainItem, Task> work, Task prior, ScoreChainItem item)
    {
        try
        {
            // Prior never ends faulted or cancelled: every item reports or swallows its own
            // failures, so awaiting it only orders this item after it.
            await prior.ConfigureAwait(false);

            if (item.IsSuperseded)
            {
                // The newer item already reconciled with the disk cache snapshot taken before it ran; do not
                // start now stale OCR and overwrite that reconciliation with results of obsolete vocabulary.
                item.Token.ThrowIfCancellationRequested();
                // Fallback throw carrying item.Token, which the catch below matches to recognise
                // supersession.
                throw new OperationCanceledException(item.Token);
            }

            await work(item).ConfigureAwait(false);
        }
        catch (OperationCanceledException cancellation)
        {
            // A superseded item faults so the awaiting caller unwinds; an unobserved _ = Enqueue(...) handle must not surface as an UnobservedTaskException
            // Outside in Finalizer/crash reports — supersession is a routine outcome, so swallow only that.
            var superseded = cancellation.CancellationToken == item.Token;
            // A cancellation from another token, or one arriving while the item is still current,
            // is reported like any other fault, so the next item still runs.
            if (!item.IsSuperseded || !superseded)
            {
                ReportFault(cancellation);
            }
        }
        catch (Exception exception)
        {
            // Other faults are reported and swallowed, so the next item still runs.
            ReportFault(exception);
        }
        finally
        {
            // Publish onto the link BEFORE this task handle completes — the scheduler awaits the handle
            // then reads the ID list, and a handle that can complete ahead of the append is exactly the mutation
            // race that cannot be repaired by ordering anything after the await.
            if (!item.IsSuperseded)
            {
                // A non-superseded item reports even when it faulted: the rescore loop above applies every
                // landed revision BEFORE it throws, so the screen counts the apply. A superseded item never
                // counts — it cancels and reruns, and the count must stay in step with the generation.
                Interlocked.Increment(ref completedCount);
                // Passes the chain's generation as of now, which may already be newer than the
                // item's own.
                onItemCompleted?.Invoke(Generation);
            }
        }
    }
}

/// <summary>One link's identity in the chain: its supersession generation plus the cancellation token tied
/// to it, so the work it is handed can never outlive its own cancellation — and the link loop reads <see cref="IsSuperseded"/> instead of a bare flag no one resets.</summary>
public sealed class ScoreChainItem
{
    private readonly SequentialScoreChain chain;
    private readonly int generation;

    internal ScoreChainItem(SequentialScoreChain chain, int generation, CancellationToken token)
    {
        this.chain = chain;
        this.generation = generation;
        Token = token;
    }

    public CancellationToken Token { get; }
    /// <summary>
    /// Generation only grows, so once superseded an item stays superseded.
    /// </summary>
    public bool IsSuperseded => generation != chain.Generation;
}
