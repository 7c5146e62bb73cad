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

    /// <summary>The rank of a key with no leading numeral: after every numbered key.</summary>
    private const long Unnumbered = long.MaxValue;

    /// <summary>
    /// The value of the numeral the key starts with, in Arabic digits or Chinese numerals
    /// (e.g. "十二" is 12, "第三" counts from after the 第); <see cref="Unnumbered"/> when there is none.
    /// </summary>
    private static long value(string key)
    {
        var s = key.TrimStart().TrimStart('第');
        var digits = s.TakeWhile(char.IsAsciiDigit).Count();
        if (digits > 0)
            return long.TryParse(s[..Math.Min(digits, 18)], out var n) ? n : Unnumbered;

        long total = 0, section = 0, digit = -1;
        var any = false;
        foreach (var c in s)
        {
            var d = "零〇一二三四五六七八九".IndexOf(c);
            if (d >= 2) d -= 1; else if (d >= 0) d = 0;
            if (c == '两') d = 2;
            if (d >= 0) { digit = d; any = true; continue; }
            var unit = c switch { '十' => 10, '百' => 100, '千' => 1000, '万' => 10000, _ => 0 };
            if (unit == 0) break;
            any = true;
            if (unit == 10000) { total = (total + section + Math.Max(digit, 0)) * unit; section = 0; }
            else section += (digit < 0 ? 1 : digit) * unit;
            digit = -1;
        }
        return any ? total + section + Math.Max(digit, 0) : Unnumbered;
    }
}
