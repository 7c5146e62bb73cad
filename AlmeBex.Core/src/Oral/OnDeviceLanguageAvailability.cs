using System.Collections.Concurrent;

namespace AlmeBex.Core.Oral;

/// <summary>What is known about on-device recognition support, per language.</summary>
public sealed class OnDeviceLanguageAvailability
{
    private const byte StateOff = 0;
    private const byte StateOn = 1;

    /// <summary>
    /// Each dictionary is thread-safe alone, but updates across the three are not atomic together.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _checked = new();
    private readonly ConcurrentDictionary<string, OnDeviceLanguageStatus> _statuses = new();
    private readonly ConcurrentDictionary<string, byte> _inFlight = new();

    /// <summary>Remembers that the device can't recognise <paramref name="language"/>, so later turns refuse at once.</summary>
    public void MarkUnavailable(string language) => _statuses[language] = OnDeviceLanguageStatus.Unsupported;
}
