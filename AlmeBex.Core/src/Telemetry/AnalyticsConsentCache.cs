namespace AlmeBex.Core.Telemetry;

/// <summary>
/// What <c>SessionLogService</c> last read about the consent bank, kept
/// where a synchronous constructor can get at it.
/// </summary>
public static class AnalyticsConsentCache
{
    /// <summary>
    /// The name of the file it lives in.
    /// </summary>
    public const string CacheFileName = "analytics-consent";

    /// <summary>
    /// One cached consent answer.
    /// </summary>
    public sealed record Entry(Guid AuthUserId, bool Consented, Guid? FamilyId, Guid? UserId)
    {
        /// <summary>No answer: the default posture applies.</summary>
        public static Entry Empty { get; } = new(Guid.Empty, false, null, null);

        /// <summary>When the answer was recorded; null for no answer.</summary>
        public DateTimeOffset? LastSeenAt { get; init; }

        /// <summary>True for a record that was not the account's own decision.</summary>
        public bool CameFromFloorConsent { get; init; }

        /// <summary>The account the answer is for; null when it names none.</summary>
        public Guid? AppliesTo => AuthUserId == Guid.Empty ? null : AuthUserId;
    }

    /// <summary>The decision list a consenting account records.</summary>
    public static readonly IReadOnlyList<string> AnalyticsConsentDecision = ["analytics"];

    /// <summary>The clock the records are stamped with.</summary>
    public static Func<DateTimeOffset> Now { get; set; } = static () => DateTimeOffset.UtcNow;
}
