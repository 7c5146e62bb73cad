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
}
