using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace AlmeBex.Core.Navigation;

/// <summary>
/// Runtime-only memory for temporary Pipeline selection state.
///
/// Keys are qualified by <c>(userId, TSelection type)</c> so selections for different users or
/// selection shapes cannot collide.
/// </summary>
public sealed class ViewSelectionMemory : IViewSelectionMemory
{
    private readonly object _gate = new();
    private readonly Dictionary<(Guid UserId, Type SelectionType), object> _selections = [];

    public void Remember<T>(Guid userId, T selection)
        where T : class
    {
        // Dictionary is not thread-safe, so every access goes through the gate.
        lock (_gate)
        {
            // Keyed by the static type T, so Recall must name the same T. A later Remember
            // replaces the earlier one.
            _selections[(userId, typeof(T))] = selection;
        }
    }

    public T? Recall<T>(Guid userId)
        where T : class
    {
        lock (_gate)
        {
            // Returns null when nothing has been remembered for this user and type.
            return _selections.TryGetValue((userId, typeof(T)), out var selection)
                ? (T)selection
                : null;
        }
    }
}
