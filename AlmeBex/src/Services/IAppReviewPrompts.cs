namespace AlmeBex.Services;

/// <summary>The platform's native "rate this app" request.</summary>
public interface IAppReviewService
{
    /// <summary>Presents the request; true when the platform accepted it.</summary>
    Task<bool> RequestReviewAsync(CancellationToken ct = default);
}

/// <summary>When the app asks for a review: from Settings, and after a good session.</summary>
public interface IAppReviewPrompts
{
    Task<bool> RequestFromSettingsAsync(CancellationToken ct = default);

    /// <param name="scorePct">The session's score, 0 to 100; null when it had none.</param>
    Task MaybeAfterPeakSessionAsync(double? scorePct, CancellationToken ct = default);
}

/// <summary>The moments a review may be asked for.</summary>
public enum AppReviewMoment
{
    VoluntarySettings,
    PeakTimeReview,
    CleanReport,
}
