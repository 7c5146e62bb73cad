namespace AlmeBex.Core.Ai;

/// <summary>
/// Where the cost cap stands for the current account right now,
/// and when a note has last been shown about it.
/// </summary>
public sealed class AiSpendCapState : IAiSpendCapState
{
    private readonly Func<DateTimeOffset> now;

    /// <summary>
    /// Serialises every read and write of the fields below.
    /// </summary>
    private readonly object gate = new();

    /// <summary>
    /// Set by RecordRefusal when it carries any cap detail, and by RecordCapReached. Nothing here
    /// ever clears it, so the capped state ends only when now passes resetsAt.
    /// </summary>
    private DateTimeOffset? capReachedAt;
    private DateTimeOffset? resetsAt;
    private decimal? capUsd;
    /// <summary>
    /// Stamped on every refusal. AnnounceFallback only speaks up within AssumedWindow of this.
    /// </summary>
    private DateTimeOffset? unavailableSince;
    /// <summary>
    /// Drives the one-notice-per-AnnounceInterval limit across every task and engine together.
    /// </summary>
    private DateTimeOffset? announcedAt;

    public AiSpendCapState()
        : this(() => DateTimeOffset.UtcNow)
    {
    }

    /// <param name="now">Injectable so the rate limit is testable.</param>
    public AiSpendCapState(Func<DateTimeOffset> now)
    {
        this.now = now;
    }

    /// <summary>
    /// Raised at most once per <see cref="AiSpendCapRules.AnnounceInterval"/>.
    /// </summary>
    public event EventHandler<AiFallbackNotice>? Announced;

    /// <summary>
    /// What was most recently announced, or null.
    /// </summary>
    public AiFallbackNotice? Latest { get; private set; }

    /// <summary>
    /// True when the cap has been reached and its period has not rolled over.
    /// </summary>
    public bool IsCapped
    {
        get
        {
            lock (this.gate)
            {
                // With no known reset time, the cap never lifts. The comparison is strict: with a
                // reset at 12:00, 11:59 is capped and 12:00 is not.
                return this.capReachedAt is not null
                    && (this.resetsAt is not DateTimeOffset reset || this.now() < reset);
            }
        }
    }

    /// <summary>
    /// When the spend window resets, when known.
    /// </summary>
    public DateTimeOffset? ResetsAt
    {
        get
        {
            lock (this.gate)
            {
                return this.resetsAt;
            }
        }
    }

    /// <summary>
    /// The allowance in US dollars, when known.
    /// </summary>
    public decimal? CapUsd
    {
        get
        {
            lock (this.gate)
            {
                return this.capUsd;
            }
        }
    }

    /// <summary>
    /// Folds one refusal from the gateway in.
    /// </summary>
    /// <param name="task">What was being done when the refusal hit.</param>
    /// <param name="engineName">The engine used instead.</param>
    /// <param name="resetsAt">When the spend window resets, when known.</param>
    /// <param name="capUsd">The cap that applied, when known.</param>
    public void RecordRefusal(
        AiFallbackTask task, string engineName,
        DateTimeOffset? resetsAt = null, decimal? capUsd = null)
    {
        lock (this.gate)
        {
            var at = this.now();
            this.unavailableSince = at;
            // A bare refusal only marks the engine unavailable. A reset time or a cap amount also
            // marks the cap reached.
            if (resetsAt is not null || capUsd is not null)
            {
                this.capReachedAt = at;
            }
            // A null argument keeps the earlier known value instead of erasing it.
            if (resetsAt is not null)
            {
                this.resetsAt = resetsAt;
            }
            if (capUsd is not null)
            {
                this.capUsd = capUsd;
            }
            this.Announce(task, engineName, at);
        }
    }

    /// <summary>
    /// Folds one plain fallback event in.
    /// </summary>
    /// <param name="task">What was being done.</param>
    /// <param name="engineName">The engine a person did not ask for.</param>
    public void AnnounceFallback(AiFallbackTask task, string engineName)
    {
        lock (this.gate)
        {
            var at = this.now();
            // A fallback with no earlier refusal raises nothing, and neither does one that is too
            // old. After a refusal at 10:00:00, a fallback at 10:01:59 is announced and one at
            // 10:02:00 is not.
            if (this.unavailableSince is DateTimeOffset since
                && at - since < AiSpendCapRules.AssumedWindow)
            {
                this.Announce(task, engineName, at);
            }
        }
    }

    /// <summary>
    /// Folds one 'the cap has been reached' observation in.
    /// </summary>
    /// <param name="resetsAt">When the spend window resets, when known.</param>
    /// <param name="capUsd">The allowance itself, in US dollars, when known.</param>
    public void RecordCapReached(DateTimeOffset? resetsAt = null, decimal? capUsd = null)
    {
        lock (this.gate)
        {
            // Unlike RecordRefusal, this marks the cap reached even with no details given, and it
            // raises no notice.
            this.capReachedAt = this.now();
            if (resetsAt is not null)
            {
                this.resetsAt = resetsAt;
            }
            if (capUsd is not null)
            {
                this.capUsd = capUsd;
            }
        }
    }

    /// <summary>
    /// Raises a notice unless one was shown within the announce interval.
    /// Called with the lock held.
    /// </summary>
    private void Announce(AiFallbackTask task, string engineName, DateTimeOffset now)
    {
        // A suppressed notice is dropped, not queued, and Latest keeps the older one. After a
        // notice at 09:00, the next can appear at 10:00.
        if (this.announcedAt is DateTimeOffset shown
            && now - shown < AiSpendCapRules.AnnounceInterval)
        {
            return;
        }

        // Same test as IsCapped, against the caller's timestamp. The cap amount is attached only
        // while capped, but the reset time always is.
        var capped = this.capReachedAt is not null
            && (this.resetsAt is not DateTimeOffset reset || now < reset);
        var notice = new AiFallbackNotice(
            task,
            engineName,
            this.resetsAt,
            capped ? this.capUsd : null);

        this.announcedAt = now;
        this.Latest = notice;
        // Handlers run on the caller's thread with the lock still held.
        this.Announced?.Invoke(this, notice);
    }

    public void Clear()
    {
        lock (this.gate)
        {
            this.Latest = null;
        }
    }
}
