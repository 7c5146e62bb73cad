using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.Navigation;

namespace AlmeBex.Services;

/// <summary>
/// Device-local persisted library-filter selection (read / vocab / language / pictures), so
/// the reader's back-navigation rebuilds the same library. A JSON file under the shared
/// config directory, read at service construction and written debounced (400ms) after each
/// change; signed-out or for an unknown account → the default bucket
/// (<see cref="LibrarySelection.Default"/> until a library is actually shown).
/// </summary>
public sealed partial class LocalLibraryFilterSettings : ILibraryFilterSettings, IDisposable
{
    /// <summary>
    /// Bucket for signed-out use.
    /// </summary>
    private const string DefaultKey = "default";

    private readonly string _filePath;
    private readonly IAuthService? _auth;
    private readonly ILogger<LocalLibraryFilterSettings> _logger;
    private readonly object _gate = new();
    private readonly Dictionary<string, LibrarySelection> _byUser;  // keyed by user id or DefaultKey
    private readonly Timer _writeTimer;

    public LocalLibraryFilterSettings(IAuthService? auth = null, ILogger<LocalLibraryFilterSettings>? logger = null)
    {
        // With no injected auth, the host's current service is used. If that is null too, every
        // read and write goes to the signed-out bucket.
        _auth = auth ?? Core.CloudBackend.Auth.AuthHost.CurrentOrNull;
        _logger = logger ?? NullLogger<LocalLibraryFilterSettings>.Instance;
        _filePath = Path.Combine(Core.LocalPaths.Config, "library-filters.json");
        // Created disarmed and armed by Save. Callbacks run on a pool thread, which is why Flush
        // takes the lock.
        _writeTimer = new Timer(_ => Flush(), state: null, Timeout.Infinite, Timeout.Infinite);
        _byUser = Load();
    }

    /// <summary>Current per-account override key (the signed-in user id), else the default key.</summary>
    private string CurrentKey =>
        _auth?.CurrentUserId is { } userId
            ? userId.ToString()
            : DefaultKey;

    /// <summary>The last library selection remembered for this account, or <see cref="LibrarySelection.Default"/> if none.</summary>
    public LibrarySelection Saved
    {
        get
        {
            lock (_gate)
            {
                // Only the current key is checked. An account without an entry gets
                // LibrarySelection.Default, not the signed-out bucket's selection.
                return _byUser.GetValueOrDefault(CurrentKey) ?? LibrarySelection.Default;
            }
        }
    }

    /// <summary>Remembers <paramref name="selection"/> for this account (debounced write to disk).</summary>
    public void Save(LibrarySelection selection)
    {
        lock (_gate)
        {
            _byUser[CurrentKey] = selection;
            // Re-arming restarts the 400 ms wait. Saves at 0, 100 and 200 ms produce a single
            // write at about 600 ms.
            _writeTimer.Change(dueTime: 400, period: Timeout.Infinite);
        }
    }

    /// <summary>Missing / unparseable file → an empty map (every account reads <see cref="LibrarySelection.Default"/>).</summary>
    private Dictionary<string, LibrarySelection> Load()
    {
        try
        {
            if (File.Exists(_filePath)
                && JsonSerializer.Deserialize<Dictionary<string, LibrarySelection>>(File.ReadAllText(_filePath)) is { } loaded)
                return new Dictionary<string, LibrarySelection>(loaded, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to load persisted library filters from {Path}.", _filePath);
        }
        return new Dictionary<string, LibrarySelection>(StringComparer.OrdinalIgnoreCase);
    }

    private void Flush()
    {
        // Snapshot under the lock (so a concurrent Save can't mutate mid-serialize), then do
        // the slow file write outside it, so the UI thread never waits on the disk.
        Dictionary<string, LibrarySelection> snapshot;
        lock (_gate)
        {
            // An empty map has nothing to persist, so the existing file is left as it is.
            if (_byUser.Count == 0) return;
            snapshot = new Dictionary<string, LibrarySelection>(_byUser);
        }
        try
        {
            Directory.CreateDirectory(Core.LocalPaths.Config);
            File.WriteAllText(_filePath, JsonSerializer.Serialize(snapshot, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to save persisted library filters to {Path}.", _filePath);
        }
    }

    /// <summary>Stops the debounce timer and writes any unflushed change synchronously.</summary>
    public void Dispose()
    {
        // The timer is disarmed first so that no scheduled write follows this synchronous one.
        _writeTimer.Change(Timeout.Infinite, Timeout.Infinite);
        Flush();
    }
}
