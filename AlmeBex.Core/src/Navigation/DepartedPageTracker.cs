using System;
using System.Collections.Generic;
using System.Linq;

namespace AlmeBex.Core.Navigation;

/// <summary>
/// Records pages departed from navigation and holds them, so a sweep can count how many
/// are still held.
/// </summary>
public sealed class DepartedPageTracker
{
    private readonly List<(object Typed, object Any)> _held = new();

    /// <summary>
    /// The count is taken only after SweepCollectedHolds has run over the held list.
    /// </summary>
    public int HeldCount
    {
        get
        {
            TimeCapsule.SweepCollectedHolds(_held);
            return _held.Count;
        }
    }

    public void RecordDeparture(object? departed)
    {
        // Null departures are ignored and never counted.
        if (departed is null) return;
        GC.ReRegisterForFinalize(departed);
        _held.Add((new WeakReference<object>(departed), new WeakReference(departed)));
    }

    internal void ReleaseAll() => _held.Clear();
}
