// ReSharper disable InconsistentNaming
using Uno.UI.Extensions;
using System.Text.Json;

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
    }
}
