/*
 * Stores onboarding state per account in one JSON object. Its keys are account ids (the Guid
 * string, or "anonymous" for fast-path and home calls without an id), and its values are objects
 * of named properties. The getting-started-pending flags and example-preview start times are
 * cached in memory at construction, and Save writes them back over a freshly read file. The
 * fast-path step and home checklist are never cached: each call re-reads the file, changes one
 * account's object and writes the whole root back. Pending and preview each lock their own
 * collection, while the fast-path and home methods take no lock.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using AlmeBex.Core.Onboarding;

namespace AlmeBex.Services;

/// <summary>
/// Device-local per-account onboarding flags: getting-started-pending and
/// example-preview-started values, the first-run fast path as a {step,since} object,
/// and the home checklist as a {checklist-dismissed,reported} object.
/// </summary>
public sealed partial class LocalOnboardingStore
{
    private const string PendingProperty = "getting-started-pending";
    private const string PreviewProperty = "example-preview-started";
    private const string FastPathProperty = "first-run-fast-path";
    private const string FastPathStepProperty = "step";
    private const string FastPathSinceProperty = "since";
    private const string HomeProperty = "home";
    private const string HomeDismissedProperty = "checklist-dismissed";
    private const string HomeReportedProperty = "reported";

    private readonly string _filePath;
    private readonly ILogger<LocalOnboardingStore> _logger;
    /// <summary>
    /// Holds the account ids whose getting-started flow is still due, mirroring the true pending
    /// values in the file.
    /// </summary>
    private readonly HashSet<string> _pending = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTimeOffset> _preview = new(StringComparer.OrdinalIgnoreCase);

    public LocalOnboardingStore(ILogger<LocalOnboardingStore>? logger = null)
    {
        _logger = logger ?? NullLogger<LocalOnboardingStore>.Instance;
        _filePath = Path.Combine(Core.LocalPaths.Config, "onboarding.json");
        Load();
    }

    public void MarkGettingStartedDue(Guid authUserId)
    {
        lock (_pending)
        {
            _pending.Add(authUserId.ToString());
            // Save runs even when the id was already present, rewriting the same content.
            Save();
        }
    }

    public void ClearGettingStarted(Guid? authUserId)
    {
        if (authUserId is not { } id)
        {
            return;
        }

        lock (_pending)
        {
            // Only an actual removal writes the file, so clearing an id that is not pending costs
            // no disk access.
            if (_pending.Remove(id.ToString()))
            {
                Save();
            }
        }
    }

    public void StartExamplePreview(Guid authUserId, DateTimeOffset now)
    {
        lock (_preview)
        {
            var key = authUserId.ToString();
            // The first start time is kept: later calls for the same account return without
            // changing it or writing.
            if (_preview.ContainsKey(key))
            {
                return;
            }
            _preview[key] = now;
            Save();
        }
    }

    public void EndExamplePreview(Guid? authUserId)
    {
        // In memory only: entering a real library ends the preview run.
        if (authUserId is not { } id)
        {
            return;
        }

        lock (_preview)
        {
            // The file still holds the old start time until the next Save, which writes the
            // preview map as it stands then.
            _preview.Remove(id.ToString());
        }
    }

    public void SetFastPathStep(Guid? authUserId, FirstRunStep step)
    {
        var key = authUserId?.ToString() ?? "anonymous";
        _logger.LogDebug("SetFastPathStep called: authUserId={AuthUserId}, step={Step}", key, step);

        // The step only moves forward in FirstRunStep order: with Photographed saved, Seen is
        // ignored and Read is written. The since time is reset on each accepted advance.
        var existing = LoadFastPathState(authUserId);
        if (existing is not null)
        {
            var savedStep = ParseStepFromString(existing.Step);
            if (savedStep >= step)
            {
                _logger.LogDebug("SetFastPathStep ignored: existing step {Existing} >= new step {Step} for {Key}.", savedStep, step, key);
                return;
            }
        }

        SaveFastPathState(authUserId, new FastPathState(step.ToString(), DateTimeOffset.UtcNow));
        _logger.LogInformation("Saved fast-path step: {Key} → {Step}.", key, step);
    }

    public void DismissHomeChecklist(Guid? authUserId)
    {
        var key = authUserId?.ToString() ?? "anonymous";
        _logger.LogInformation("DismissHomeChecklist called: authUserId={AuthUserId}", key);
        // Dismissing keeps any reported steps already stored; when there is no home object yet, it
        // starts from not dismissed and an empty list.
        var state = LoadHomeState(authUserId) ?? new HomeState(false, Array.Empty<string>());
        SaveHomeState(authUserId, state with { Dismissed = true });
        _logger.LogInformation("Saved home checklist dismissed flag for {Key}.", key);
    }

    public void MarkHomeStepsReported(Guid? authUserId, IEnumerable<HomeChecklistStep> steps)
    {
        var idList = steps.Select(s => s.ToString()).ToList();
        var key = authUserId?.ToString() ?? "anonymous";
        _logger.LogDebug("MarkHomeStepsReported called: authUserId={AuthUserId}, steps={Steps}", key, string.Join(",", idList));

        var state = LoadHomeState(authUserId) ?? new HomeState(false, Array.Empty<string>());
        // This builds a case-insensitive union of old and new names: stored [A] plus steps [A, B]
        // gives added = 1 and a stored list of two. The file is written even when nothing was
        // added.
        var existing = new HashSet<string>(state.Reported, StringComparer.OrdinalIgnoreCase);
        int added = 0;
        foreach (var s in idList)
        {
            if (existing.Add(s))
                added++;
        }
        SaveHomeState(authUserId, state with { Reported = existing.ToArray() });
        _logger.LogInformation("Saved {Added} home steps reported for {Key} (total now {Count})", added, key, existing.Count);
    }

    /// <summary>
    /// Null ids share the "anonymous" account object, which only the fast-path and home state use.
    /// </summary>
    private static string KeyOf(Guid? authUserId) => authUserId?.ToString() ?? "anonymous";

    /// <summary>
    /// Returns null unless the account holds an object with a step value and a since value that
    /// reads as a DateTimeOffset.
    /// </summary>
    private FastPathState? LoadFastPathState(Guid? authUserId) =>
        Account(ReadRoot(), KeyOf(authUserId))[FastPathProperty] is JsonObject o
        && o[FastPathStepProperty]?.GetValue<string>() is { } step
        && o[FastPathSinceProperty] is JsonValue since && since.TryGetValue<DateTimeOffset>(out var at)
            ? new FastPathState(step, at)
            : null;

    private void SaveFastPathState(Guid? authUserId, FastPathState state)
    {
        var root = ReadRoot();
        Account(root, KeyOf(authUserId))[FastPathProperty] = new JsonObject
        {
            [FastPathStepProperty] = state.Step,
            [FastPathSinceProperty] = state.Since,
        };
        WriteRoot(root);
    }

    /// <summary>An unknown or missing step reads as <see cref="FirstRunStep.None"/>, so any real step moves past it.</summary>
    private static FirstRunStep ParseStepFromString(string? step) =>
        Enum.TryParse<FirstRunStep>(step, ignoreCase: true, out var parsed) ? parsed : FirstRunStep.None;

    /// <summary>
    /// Dismissed is true only for a stored boolean true. A missing or non-array reported value
    /// gives an empty list, and null array items are dropped.
    /// </summary>
    private HomeState? LoadHomeState(Guid? authUserId) =>
        Account(ReadRoot(), KeyOf(authUserId))[HomeProperty] is JsonObject o
            ? new HomeState(
                o[HomeDismissedProperty]?.GetValue<bool>() == true,
                o[HomeReportedProperty] is JsonArray reported
                    ? reported.Select(r => r?.GetValue<string>()).OfType<string>().ToArray()
                    : Array.Empty<string>())
            : null;

    private void SaveHomeState(Guid? authUserId, HomeState state)
    {
        var root = ReadRoot();
        Account(root, KeyOf(authUserId))[HomeProperty] = new JsonObject
        {
            [HomeDismissedProperty] = state.Dismissed,
            [HomeReportedProperty] = new JsonArray(state.Reported.Select(r => (JsonNode?)r).ToArray()),
        };
        WriteRoot(root);
    }

    private void Load()
    {
        foreach (var (key, node) in ReadRoot())
        {
            if (node is not JsonObject account)
                continue;
            // Only a true pending value marks the account as due; a false value is ignored rather
            // than stored.
            if (account[PendingProperty] is JsonValue pending && pending.TryGetValue<bool>(out var due) && due)
                _pending.Add(key);
            if (account[PreviewProperty] is JsonValue preview && preview.TryGetValue<DateTimeOffset>(out var at))
                _preview[key] = at;
        }
    }

    /// <summary>Rewrites every account's pending and preview values, keeping the other values in the file.</summary>
    private void Save()
    {
        var root = ReadRoot();
        // The removal pass comes first so that accounts no longer pending or previewing lose their
        // old values; properties other than these two are left as they are.
        foreach (var (_, node) in root)
        {
            (node as JsonObject)?.Remove(PendingProperty);
            (node as JsonObject)?.Remove(PreviewProperty);
        }
        foreach (var key in _pending.ToArray())
            Account(root, key)[PendingProperty] = true;
        foreach (var (key, at) in _preview.ToArray())
            Account(root, key)[PreviewProperty] = at;
        WriteRoot(root);
    }

    /// <summary>
    /// Creating the missing account object also inserts it into root, so the caller's later
    /// WriteRoot persists it.
    /// </summary>
    private static JsonObject Account(JsonObject root, string key)
    {
        if (root[key] is JsonObject account)
            return account;
        account = new JsonObject();
        root[key] = account;
        return account;
    }

    /// <summary>Missing or unparseable file → an empty object.</summary>
    private JsonObject ReadRoot()
    {
        try
        {
            // A file that parses to something other than a JSON object, such as an array, is
            // treated like a missing file.
            if (File.Exists(_filePath) && JsonNode.Parse(File.ReadAllText(_filePath)) is JsonObject root)
                return root;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to load persisted onboarding state from {Path}.", _filePath);
        }
        return new JsonObject();
    }

    private void WriteRoot(JsonObject root)
    {
        try
        {
            Directory.CreateDirectory(Core.LocalPaths.Config);
            // The whole file is rewritten each time, and a failed write is only logged, so the
            // in-memory sets can hold changes that the file lacks.
            File.WriteAllText(_filePath, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to save persisted onboarding state to {Path}.", _filePath);
        }
    }

    /// <summary>
    /// Step is kept as the enum name string, so an unrecognized name still loads and then compares
    /// as None.
    /// </summary>
    private sealed record FastPathState(string Step, DateTimeOffset Since);

    private sealed record HomeState(bool Dismissed, string[] Reported);
}

/// <summary>Steps of the first-run fast path (photograph a first page, then read it), in order.</summary>
public enum FirstRunStep
{
    /// <summary>
    /// Declaration order is the order SetFastPathStep compares by; None sorts lowest, so any real
    /// step replaces it.
    /// </summary>
    None,
    Seen,
    Photographed,
    Read,
}
