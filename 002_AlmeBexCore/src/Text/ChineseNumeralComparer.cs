namespace AlmeBex.Core.Text;

/// <summary>Orders numeral-led keys by numeric value before glyph identity.</summary>
public sealed partial class ChineseNumeralComparer : IComparer<string>
{
    public static readonly ChineseNumeralComparer Instance = new();

    public int Compare(string? x, string? y)
    {
        // A null key compares as an empty one.
        var xs = x ?? string.Empty;
        var ys = y ?? string.Empty;
        // A key with no numeral in it carries the maximal rank.
        var xr = value(xs);
        var yr = value(ys);
        // When exactly one side has no numeral, rank alone decides, so that side sorts after the
        // other.
        if (xr != yr && (xr == Unnumbered || yr == Unnumbered))
            return xr.CompareTo(yr);
        var compare = xr.CompareTo(yr);
        // Equal numeric values fall back to glyph order, so distinct keys with the same value
        // still get a stable order.
        return compare != 0 ? compare : ChineseComparer.Shared.Compare(xs, ys);
    }
}
