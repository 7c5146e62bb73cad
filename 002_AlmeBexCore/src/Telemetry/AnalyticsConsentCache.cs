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
    public sealed record Entry(Guid AuthUserId, bool Consented, Guid? FamilyId, Guid? UserId);
}
