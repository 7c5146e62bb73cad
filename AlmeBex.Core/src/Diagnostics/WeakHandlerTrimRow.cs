/*
 * Holds one weak-handler collection's counts for WeakHandlerTrimResult.Rows, so identical totals
 * can be traced to their source; each property only sets its field.
 */
namespace AlmeBex.Core.Diagnostics;

/// <summary>One collection's counts within a <see cref="WeakHandlerTrimResult"/>.</summary>
public sealed class WeakHandlerTrimRow
{
    private string? _label;
    /// <summary>
    /// Counts from before Trim, after Trim alone, and at the end, matching the same-named totals on
    /// WeakHandlerTrimResult.
    /// </summary>
    private int _before;
    private int _afterTrim;
    private int _alive;
    private int _distinct;
    private int _after;

    public string? Label { set => _label = value; }
    public int Before { set => _before = value; }
    public int AfterTrim { set => _afterTrim = value; }
    public int Alive { set => _alive = value; }
    public int Distinct { set => _distinct = value; }
    public int After { set => _after = value; }
}
