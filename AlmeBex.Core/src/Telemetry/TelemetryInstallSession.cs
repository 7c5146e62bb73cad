using System.Runtime.CompilerServices;

namespace AlmeBex.Core.Telemetry;

/// <summary>
/// The <c>user_id</c> and <c>session_id</c> this launch attributes its events to.
/// </summary>
public sealed partial class TelemetryInstallSession
{
    /// <summary>
    /// Sessions before this date carry no install-scoped identity at all, so the account-linked
    /// identity alone is every pre-date event's attribution.
    /// </summary>
    public static readonly DateOnly UnlinkedInstallIdFrom = new(2026, 9, 24);

    private readonly Func<bool?> cachedAnswer;
    private readonly Func<Guid> newId;
    private readonly Func<DateOnly> today;
    private readonly Action<Guid, bool> persist;

    private readonly object gate = new();

    // Only ever written under the gate.
    private Guid? adopted;
    private bool sessionReadThisLaunch;
    private string? sessionDateStamp;
    private bool countsAsOneInstall;

    /// <param name="decision">
    /// The cached analytics decision — the same file the consent banner reads, so the two can
    /// never disagree about what this install has consented to.
    /// </param>
    /// <param name="newId">First-launch mint. Injected so tests can pin a known value.</param>
    /// <param name="today">Injected for the same reason — day rollover is calendar-specific.</param>
    /// <param name="persist"><c>InstallIdStore.Save</c> unless a test supplies its own.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public TelemetryInstallSession(
        Func<bool?> decision,
        Func<Guid>? newId = null,
        Func<DateOnly>? today = null,
        Action<Guid, bool>? persist = null)
    {
        cachedAnswer = decision;
        this.newId = newId ?? Guid.NewGuid;
        // Uses the local calendar day, so the date rolls over at local midnight rather than UTC
        // midnight.
        this.today = today ?? (() => DateOnly.FromDateTime(DateTime.Now));
        this.persist = persist ?? ((id, linked) => InstallIdStore.Save(LocalPaths.Config, id, linked));
    }

    /// <summary>
    /// Adopts an install ID for this launch. Called once, at startup.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInstallId(Guid installId, bool linked = true)
    {
        lock (gate)
        {
            // The id and its boot link are applied in one locked step, so Read never sees the new
            // id before its link is applied.
            adopted = installId;
            ApplyBootLink(linked);
        }
    }

    /// <summary>
    /// The launch's two event fields.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Read(out string? userId, out string? sessionId)
    {
        lock (gate)
        {
            // With no adopted id, a cached answer of false gives the local fallback id. True, or
            // no answer at all, leaves userId null.
            userId = adopted?.ToString() ??
                     (cachedAnswer() == false
                         ? LocalFallbackInstallId().ToString()
                         : null);
            // Taken under the same lock as userId, so a concurrent SetInstallId cannot pair one id
            // with a session derived from another.
            sessionId = new TelemetrySessionKeys().Acquire(today(), userId);
        }
    }

    private Guid? fallbackId;

    /// <summary>
    /// Records how the adopted id is linked and saves it. An unlinked id counts as an install of
    /// its own only from <see cref="UnlinkedInstallIdFrom"/> on. Called under the gate.
    /// </summary>
    private void ApplyBootLink(bool linked)
    {
        countsAsOneInstall = linked || today() >= UnlinkedInstallIdFrom;
        if (adopted is { } id) persist(id, linked);
    }

    /// <summary>One id for this launch's events when no install id was adopted. Called under the gate.</summary>
    private Guid LocalFallbackInstallId() => fallbackId ??= newId();
}
