namespace AlmeBex.Core.Text;

/// <summary>
/// Ordinal order over presented labels: forms that render identical may never reorder between
/// searches or refreshes. The order is total and run-independent.
/// Deliberately not invariant-culture ignore-case comparison: that orders "Case" before "case" and lets
/// identical-but-too-long names flip order between strategies and between searches.
/// </summary>
public static class AlphabeticalOrder
{
    /// <summary>
    /// Ordinal compares raw UTF-16 code units with no culture data. For example, "Z" (0x5A) sorts
    /// before "a" (0x61).
    /// </summary>
    public static StringComparer Comparer { get; } = StringComparer.Ordinal;
}
