using AlmeBex.Core.Store;

namespace AlmeBex.Services;

/// <summary>The preview's lapse: once its time has run, the shell offers the trial.</summary>
public sealed partial class ExamplePreviewTracker
{
    /// <summary>How long a new account explores the example library before the trial is offered.</summary>
    public static readonly TimeSpan PreviewLength = TimeSpan.FromMinutes(30);

    private Timer? _lapse;

    /// <summary>Raised when a running preview lapses.</summary>
    public event EventHandler? OnChanged;

    private DateTimeOffset? StartedAt => store.ExamplePreviewStartedAt(auth.CurrentAuthUserId);

    /// <summary>The preview has run its full time.</summary>
    public bool HasSpent => StartedAt is { } at && DateTimeOffset.UtcNow - at >= PreviewLength;

    /// <summary>True once the account's preview has lapsed; for a preview still running, arms the lapse.</summary>
    public bool ShouldShowWelcomeOffer()
    {
        if (StartedAt is not { } at) return false;
        var left = at + PreviewLength - DateTimeOffset.UtcNow;
        if (left <= TimeSpan.Zero) return true;
        _lapse ??= new Timer(_ => OnChanged?.Invoke(this, EventArgs.Empty), null, left, Timeout.InfiniteTimeSpan);
        return false;
    }

    /// <summary>The shell's banner for a preview: used up, or still running.</summary>
    public static TrialEndingNotice BuildNotice(bool spent) => new(DateTimeOffset.UtcNow, TrialConversionRoute.Web)
    {
        Title = spent ? "Your preview has ended" : "You're exploring the example library",
        Message = spent
            ? "Start your free trial to read your own books."
            : "Start your free trial whenever you're ready to add your own books.",
    };
}
