namespace AlmeBex.Core.Text;

/// <summary>Comparison for entry titles: runs of digits compare numerically (10 after 9), everything else
/// compares by the supplied <see cref="StringComparer"/>.</summary>
public sealed partial class NaturalTitleComparer : IComparer<string>
{
    private readonly StringComparer textComparer;

    /// <summary>
    /// Decides every non-digit segment, e.g. OrdinalIgnoreCase ignores case outside digit runs.
    /// </summary>
    public NaturalTitleComparer(StringComparer textComparer)
    {
        this.textComparer = textComparer;
    }

    public static NaturalTitleComparer Instance { get; } = new(StringComparer.OrdinalIgnoreCase);

    public int Compare(string? x, string? y)
    {
        var a = x ?? string.Empty;
        var b = y ?? string.Empty;
        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            var ei = Segment(a, i);
            var ej = Segment(b, j);
            int result;
            if (char.IsAsciiDigit(a[i]) && char.IsAsciiDigit(b[j]))
            {
                // Leading zeros drop out, then the longer run is the larger number.
                var da = a[i..ei].TrimStart('0');
                var db = b[j..ej].TrimStart('0');
                result = da.Length != db.Length ? da.Length.CompareTo(db.Length) : string.CompareOrdinal(da, db);
            }
            else
            {
                result = textComparer.Compare(a[i..ei], b[j..ej]);
            }
            if (result != 0) return result;
            i = ei;
            j = ej;
        }
        return (a.Length - i).CompareTo(b.Length - j);
    }

    /// <summary>The end of the digit or non-digit run that starts at <paramref name="start"/>.</summary>
    private static int Segment(string s, int start)
    {
        var digits = char.IsAsciiDigit(s[start]);
        var end = start + 1;
        while (end < s.Length && char.IsAsciiDigit(s[end]) == digits) end++;
        return end;
    }
}
