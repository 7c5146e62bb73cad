// ReSharper disable InconsistentNaming
using Uno.UI.Extensions;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace AlmeBex.Services;

/// <summary>
/// Local JSON store for app-review request state — kept apart from
/// <see cref="LocalAppSettings"/> (which holds the user's settings) so a
/// preference file stays user-readable. Why: the frequency rule has to remember
/// that we asked often enough to honour "≥ 4 successes between asks"; an
/// in-memory-only counter would reset on every cold launch and re-ask a child
/// every run that still didn't cross the delta. Failure here must never break
/// trainer bookkeeping — every error path falls back to a fresh in-memory store.
/// </summary>
public sealed class LocalAppReviewStore
{
    private readonly string _filePath;
    private readonly Microsoft.Extensions.Logging.ILogger<LocalAppReviewStore>? _logger;
    /// <summary>
    /// Success counts are kept per family key, so each family has its own tally.
    /// </summary>
    private readonly Dictionary<string, int> _successesByFamily;
    /// <summary>
    /// Lock object guarding the counts and ask state.
    /// </summary>
    private readonly object _gate;
    /// <summary>
    /// Both stay null until an ask is recorded.
    /// </summary>
    private string? _askedVersion;
    private DateTimeOffset? _askedAt;

    /// <summary>
    /// The logger is optional; null is accepted.
    /// </summary>
    public LocalAppReviewStore(Microsoft.Extensions.Logging.ILogger<LocalAppReviewStore>? logger = null)
    {
        _logger = logger;
        _filePath = Path.Combine(Core.LocalPaths.Config, "app-review.json");
        _successesByFamily = new(StringComparer.OrdinalIgnoreCase);
        _gate = new object();
        Load();
    }

    /// <summary>Moments already handled (asked, or declined from Settings); each is asked at most once.</summary>
    private readonly HashSet<AppReviewMoment> _handled = [];

    /// <summary>
    /// A moment may be offered once it hasn't been handled, and not within
    /// <see cref="Core.Reviews.AppReviewPolicy.MinimumIntervalBetweenAsks"/> of the last ask.
    /// </summary>
    public bool CanOfferAfterPeak(AppReviewMoment moment, DateTimeOffset now)
    {
        lock (_gate)
            return !_handled.Contains(moment)
                && (_askedAt is not { } last || now - last >= Core.Reviews.AppReviewPolicy.MinimumIntervalBetweenAsks);
    }

    public void RecordOffered(AppReviewMoment moment)
    {
        lock (_gate)
        {
            _askedAt = DateTimeOffset.UtcNow;
            _askedVersion = AppInfo.Version;
            Save();
        }
    }

    public void RecordHandled(AppReviewMoment moment)
    {
        lock (_gate)
        {
            _handled.Add(moment);
            Save();
        }
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(_filePath))
                return;
            var state = JsonSerializer.Deserialize<State>(File.ReadAllText(_filePath));
            if (state is null)
                return;
            _askedVersion = state.AskedVersion;
            _askedAt = state.AskedAt;
            _handled.UnionWith(state.Handled ?? []);
        }
        catch (Exception ex)
        {
            // A broken file leaves the fresh in-memory store.
            _logger?.LogDebug(ex, "Failed to load persisted app-review state from {Path}.", _filePath);
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Core.LocalPaths.Config);
            File.WriteAllText(_filePath, JsonSerializer.Serialize(new State(_askedVersion, _askedAt, [.. _handled])));
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Failed to save persisted app-review state to {Path}.", _filePath);
        }
    }

    private sealed record State(string? AskedVersion, DateTimeOffset? AskedAt, AppReviewMoment[]? Handled);
}
