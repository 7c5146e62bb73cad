using System;

namespace AlmeBex.Core.Navigation;

/// <summary>
/// Tracks the presenter a Shell is navigating away from across menu switches.
/// </summary>
public sealed class MenuNavigationBackStack
{
    private Type? pendingTarget;

    public Type? PendingTarget => pendingTarget;

    /// <summary>Records the presenter the user is about to leave because the user chose a different
    /// menu.</summary>
    /// <param name="target">The presenter being navigated away from.</param>
    public void Starting(Type target)
    {
        // Only one pending target is kept, so a later call overwrites an earlier one.
        pendingTarget = target;
    }

    /// <summary>Clears a speculative navigation attempt after the target refuses construction.</summary>
    public void Abandoned()
    {
        // Clears the pending target whichever presenter was recorded.
        pendingTarget = null;
    }
}
