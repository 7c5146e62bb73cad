using System.IO.Compression;

namespace AlmeBex.Core.Text;

// One entry per exact simplified headword, holding its best entry's gloss.
public sealed partial class CedictService : ICedictService
{
    private const string resource = "cedict.u8.gz";

    private readonly object sync = new();
    private Dictionary<string, Entry>? byTerm;
    private int generation;
    private bool failed;
    private static readonly CedictService shared = new();

    public static CedictService Default => shared;

    /// <summary>
    /// This call triggers the load. An empty or failed table reports false.
    /// </summary>
    public bool IsAvailable { get { Ensure(); return byTerm is { Count: > 0 }; } }

    private readonly record struct Entry(byte Rank, string Gloss);

    private void Ensure()
    {
        // Checked again under the lock, so Load runs at most once.
        if (byTerm != null || failed)
            return;
        lock (sync)
        {
            if (byTerm != null || failed)
                return;
            // A failed load is never retried; byTerm stays null.
            try { byTerm = Load(); }
            catch (Exception ex) { failed = true; Diagnostics.ChineseDiagnostics.Trace("cedict.load.failed", new Dictionary<string, string?> { ["error"] = ex.Message }); }
        }
    }
}
