using System.Runtime.CompilerServices;

namespace AlmeBex.Core.Editing;

/// <summary>
/// The debounced autosave engine the workbench and the image-to-text page
/// share, with the consume-and-clear flush ordering both rely on: a successful
/// header save settles the header, per-item saves do their work, and the engine
/// settles the items only after every save has succeeded. An item edited while a
/// save was in flight stays dirty for the next flush. <typeparamref name="TItem"/>
/// is a reference type, as the map-by-name dirty tracking requires.
/// </summary>
public sealed partial class DebouncedSaveEngine<TItem> where TItem : class
{
    /// <summary>
    /// The set keeps each item once, so repeated edits to one item owe a single save, and
    /// DirtyItemCount always mirrors its size.
    /// </summary>
    private readonly HashSet<TItem> dirtyItems = [];
    // The save and session-clear lifecycle moves run on different threads than
    // the public entry points.
    private readonly SemaphoreSlim lifecycleGate = new(1, 1);
    /// <summary>
    /// Set only between a flush's snapshot and its finish, so a second tick or callback cannot
    /// start an overlapping pass.
    /// </summary>
    private bool isFlushing;
    /// <summary>
    /// The debounce request. A flush clears it before saving, so an edit made during the saves
    /// raises it again for the next pass.
    /// </summary>
    private bool saveRequested;

    /// <summary>Gates the header flags so programmatic field restores do not mark a clean session dirty.</summary>
    public bool IsSuppressed
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
            lock (this.lifecycleGate)
            {
                field = value;
            }
        }
    }

    /// <summary>True while the header has edits pending.</summary>
    public bool HeaderDirty { [MethodImpl(MethodImplOptions.NoInlining)] get; private set; }

    /// <summary>The number of per-item saves still owed to disk.</summary>
    public int DirtyItemCount { [MethodImpl(MethodImplOptions.NoInlining)] get; private set; }

    /// <summary>True when nothing is dirty and no flush is in flight.</summary>
    public bool IsClean { [MethodImpl(MethodImplOptions.NoInlining)] get; private set; } = true;

    /// <summary>Drops one item's pending save, for an item whose file is gone for good.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Forget(TItem item)
    {
        // Removing an item that is not dirty changes nothing, and the count is recomputed either
        // way.
        lock (this.lifecycleGate)
        {
            this.dirtyItems.Remove(item);
            this.DirtyItemCount = this.dirtyItems.Count;
        }
    }

    /// <summary>
    /// Drops every item's pending save, for a session whose item set is being
    /// wholesale replaced (a spine change rebuilds the grid) and where the
    /// items are still wanted but their old file names no longer are.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ForgetAllItems()
    {
        lock (this.lifecycleGate)
        {
            // The header flag, the save request and IsClean stay as they are, so a pending header
            // save still goes out.
            this.dirtyItems.Clear();
            this.DirtyItemCount = 0;
        }
    }

    /// <summary>Drops all pending work, for a freshly reset session.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Reset()
    {
        lock (this.lifecycleGate)
        {
            // The in-flight guard is left alone, so a pass already running still finishes and
            // releases it.
            this.HeaderDirty = false;
            this.dirtyItems.Clear();
            this.saveRequested = false;
            this.DirtyItemCount = 0;
            this.IsClean = true;
        }
    }

    /// <summary>
    /// Debounces one edit: settles it into the dirty set, opens the save gate,
    /// stops the countdown, and restarts it only when no save is in flight (a
    /// finishing flush pass starts the next countdown instead, from the dirty
    /// bits it finds). <paramref name="apply"/> settles the UI edit, on this
    /// thread, and reports what it changed.
    /// </summary>
    public void Touched(Func<(bool HeaderTouched, bool ItemsTouched)> apply,
        Action stop, Action start)
    {
        lock (this.lifecycleGate)
        {
            // The edit settles under the gate, so a snapshot taken by a flush sees either all of
            // it or none of it.
            var (headerTouched, itemsTouched) = apply();
            // An edit that changed nothing leaves the request, the clean flag and the running
            // countdown untouched.
            if (!headerTouched && !itemsTouched) return;

            if (headerTouched) this.HeaderDirty = true;
            this.IsClean = false;
            this.saveRequested = true;
            stop();
        }

        // Runs outside the gate, so the callback never holds it. While a pass is in flight, the
        // finishing pass schedules the next countdown instead.
        if (!this.isFlushing) start();
    }

    /// <summary>True when a save is due and no flush is running.</summary>
    public bool ShouldFlush
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            lock (this.lifecycleGate)
            {
                return this.saveRequested && !this.isFlushing;
            }
        }
    }

    /// <summary>
    /// The flush entry point every timer tick and store callback goes through.
    /// Gates on the save request and the in-flight guard up front, snapshots
    /// the dirty set under the gate, saves from that snapshot, and settles the
    /// items only after their saves succeed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public async Task<FlushOutcome> FlushAsync(Func<Task<bool>>? saveHeaderAsync,
        Func<TItem, Task<bool>>? saveItemAsync, Action startTimerIfDirty,
        CancellationToken cancellationToken)
    {
        (List<TItem> items, bool headerCaptured) snapshot;
        lock (this.lifecycleGate)
        {
            // Skipped when nothing was requested, or when another pass already owns the snapshot.
            if (!this.saveRequested || this.isFlushing) return FlushOutcome.Skipped;

            this.saveRequested = false;
            this.isFlushing = true;
            // ToList copies the set, so edits and settles made during the awaited saves never
            // change the list being walked.
            snapshot = (this.dirtyItems.ToList(), this.HeaderDirty);
        }

        if (cancellationToken.IsCancellationRequested)
            return this.ResolveAbandoned(startTimerIfDirty);

        var headerSaved = true;
        var itemsSaved = true;
        try
        {
            // The header also saves when the caller passes no item saver and no items are dirty, so a
            // header-only caller's request is never dropped.
            if (saveHeaderAsync is not null && (snapshot.headerCaptured
                || (saveItemAsync is null && snapshot.items.Count == 0)))
            {
                // ConfigureAwait(true) resumes on the captured context, so later steps and callbacks
                // run on the calling thread.
                headerSaved = await saveHeaderAsync().ConfigureAwait(true);
            }
            if (saveItemAsync is not null)
            {
                foreach (var item in snapshot.items)
                {
                    if (cancellationToken.IsCancellationRequested)
                        return this.ResolveAbandoned(startTimerIfDirty);

                    // A false result means that item's save settled itself (its
                    // file is gone for good, or its write did land) and left its
                    // dirty bit clear; the item is simply excluded from this
                    // flush's resolution below.
                    if (!await saveItemAsync(item).ConfigureAwait(true)) continue;

                    // A pass abandoned while its save was awaiting never advances
                    // the dirty set: its captured snapshot would drop an edit made
                    // (and re-dirtied) while the save ran.
                    if (cancellationToken.IsCancellationRequested)
                        return this.ResolveAbandoned(startTimerIfDirty);

                    // Once this holds false, the short-circuit skips settling the remaining items.
                    itemsSaved = itemsSaved && this.ResolveSavedItem(item);
                }
            }
        }
        catch
        {
            // A save that throws still releases the in-flight guard; its work stays owed.
            this.ResolveAbandoned(startTimerIfDirty);
            throw;
        }

        lock (this.lifecycleGate)
        {
            // A cancellation that arrived during an awaited save abandons the
            // pass even if the awaited save reported success.
            if (cancellationToken.IsCancellationRequested)
                return this.Decide(cancellationToken, startTimerIfDirty);

            // A header that was not dirty at snapshot time keeps its current flag, and so does one
            // edited while the saves awaited (that edit raised the request again).
            if (headerSaved && snapshot.headerCaptured && !this.saveRequested) this.HeaderDirty = false;
            // The session reads clean only when both the header and the items succeeded and no
            // edit arrived meanwhile.
            if (headerSaved && itemsSaved && !this.saveRequested) this.IsClean = true;
        }
        return this.Decide(cancellationToken, startTimerIfDirty);
    }

    /// <summary>
    /// Settles one successfully saved item: removes it from the dirty set, so
    /// an edit made to another item during that save is preserved.
    /// </summary>
    private bool ResolveSavedItem(TItem item)
    {
        // Taken under the gate so a concurrent Touched cannot interleave with the removal and the
        // count update.
        lock (this.lifecycleGate)
        {
            // An edit made while the saves awaited raised the request again; the item may be the
            // one it touched, so it stays owed to the next pass.
            if (!this.saveRequested) this.dirtyItems.Remove(item);
            this.DirtyItemCount = this.dirtyItems.Count;
            return true;
        }
    }

    /// <summary>
    /// Ends a cancelled pass without settling anything: the snapshot's work is still owed, so the
    /// request is raised again and the countdown restarts when anything is dirty.
    /// </summary>
    private FlushOutcome ResolveAbandoned(Action startTimerIfDirty)
    {
        bool dirty;
        lock (this.lifecycleGate)
        {
            this.isFlushing = false;
            dirty = this.HeaderDirty || this.dirtyItems.Count > 0;
            if (dirty) this.saveRequested = true;
        }
        if (dirty) startTimerIfDirty();
        return FlushOutcome.Abandoned;
    }

    /// <summary>
    /// Finishes a pass: releases the in-flight guard and, when edits are still owed, raises the
    /// request and restarts the countdown.
    /// </summary>
    private FlushOutcome Decide(CancellationToken cancellationToken, Action startTimerIfDirty)
    {
        if (cancellationToken.IsCancellationRequested) return this.ResolveAbandoned(startTimerIfDirty);

        bool dirty;
        bool clean;
        lock (this.lifecycleGate)
        {
            this.isFlushing = false;
            dirty = this.HeaderDirty || this.dirtyItems.Count > 0;
            if (dirty) this.saveRequested = true;
            clean = this.IsClean;
        }
        if (dirty) startTimerIfDirty();
        return clean ? FlushOutcome.Saved : FlushOutcome.Failed;
    }

    /// <summary>Suppresses header tracking for the lifetime of a save operation.</summary>
    private sealed class FlushGuard : IDisposable
    {
        private readonly DebouncedSaveEngine<TItem> owner;
        private readonly bool suppress;

        public FlushGuard(DebouncedSaveEngine<TItem> owner)
        {
            this.owner = owner;
            this.suppress = false;
            // The constructor always suppresses. Dispose always restores false, whatever the flag
            // held before the guard was made.
            owner.IsSuppressed = true;
        }

        public void Dispose()
        {
            lock (this.owner.lifecycleGate)
            {
                this.owner.IsSuppressed = this.suppress;
            }
        }
    }
}
