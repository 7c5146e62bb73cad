namespace AlmeBex.Core.Diagnostics;

/// <summary>
/// Trim report carried back from the UI thread. Every count the trim saw lives here: the
/// reflecting code reads <c>Count</c> before and after each trim and records it directly.
/// </summary>
public sealed class WeakHandlerTrimResult
{
    /// <summary>
    /// The counts are write-only here. Only the derived Removed and DeadRemoved can be read back.
    /// </summary>
    private int _owners;
    private int _collections;
    private int _before;
    /// <summary>
    /// Before 40, AfterTrim 34 and After 30 give Removed 10 and DeadRemoved 6. The remaining 4 came
    /// out after Trim ran.
    /// </summary>
    private int _afterTrim;
    private int _after;
    private int _duplicates;
    /// <summary>
    /// Keyed by the target's hash code as text, so two different targets with the same hash share
    /// one entry.
    /// </summary>
    private readonly Dictionary<string, int> _duplicateTargets = new();
    private readonly List<WeakHandlerTrimRow> _rows = new();

    public int Owners { set => _owners = value; }
    public int Collections { set => _collections = value; }
    public int Before { set => _before = value; }
    public int AfterTrim { set => _afterTrim = value; }
    public int After { set => _after = value; }

    /// <summary>
    /// Dead plus duplicate entries the trim removed.
    /// </summary>
    public int Removed => _before - _after;

    /// <summary>
    /// Dead entries among the removed: the ones the platform Trim call itself dropped.
    /// </summary>
    public int DeadRemoved => _before - _afterTrim;

    /// <summary>
    /// Entries beyond the first per distinct weak target, measured before Trim runs.
    /// </summary>
    public int Duplicates { set => _duplicates = value; }

    /// <summary>
    /// Distinct target hash codes behind the duplicates and how many copies each had,
    /// measured before Trim runs. Two targets can share a 32-bit hash, so this is only as strong
    /// as the hash.
    /// </summary>
    public Dictionary<string, int> DuplicateTargets => _duplicateTargets;

    /// <summary>
    /// One entry per collection that had anything to trim or inspect, so identical totals can be
    /// told apart by where they came from.
    /// </summary>
    public List<WeakHandlerTrimRow> Rows => _rows;
}
