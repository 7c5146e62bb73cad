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

    public bool TryGetGloss(string term, out string gloss)
    {
        Ensure();
        var entry = default(Entry);
        var found = byTerm?.TryGetValue(term, out entry) == true;
        gloss = entry.Gloss ?? "";
        return found;
    }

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

    /// <summary>
    /// The key a glyph is filed under: its compatibility form, so a Kangxi radical symbol and the
    /// ideograph it stands for share one key.
    /// </summary>
    public static string TraditionalKey(string glyph) => glyph.Normalize(System.Text.NormalizationForm.FormKC);

    /// <summary>
    /// Reads "traditional simplified [pin1 yin1] /sense/sense/" rows. A headword keeps the gloss of
    /// its best entry: a lower-case reading (a common word) beats a capitalised one (a name).
    /// </summary>
    private static Dictionary<string, Entry> Load()
    {
        var result = new Dictionary<string, Entry>(StringComparer.Ordinal);
        using var gz = new GZipStream(AlmeBexCore.Resources.OpenBinary(resource), CompressionMode.Decompress);
        using var reader = new StreamReader(gz, System.Text.Encoding.UTF8);
        while (reader.ReadLine() is { } line)
        {
            if (line.Length == 0 || line[0] == '#') continue;
            var open = line.IndexOf('[');
            var close = line.IndexOf(']', open + 1);
            var slash = line.IndexOf('/', close + 1);
            if (open < 0 || close < 0 || slash < 0) continue;
            var heads = line[..open].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (heads.Length < 2) continue;
            var rank = (byte)(char.IsUpper(line[open + 1]) ? CedictLine.BestRank + 1 : CedictLine.BestRank);
            var senses = new List<string>();
            foreach (var sense in new CedictLine.SenseEnumerator(line.AsSpan(slash + 1).TrimEnd('/').ToString().Replace('/', ';')))
            {
                if (sense.IsEmpty) continue;
                senses.Add(sense.ToString());
                if (senses.Count == CedictLine.MaxSenses) break;
            }
            var gloss = string.Join("; ", senses);
            if (gloss.Length > CedictLine.MaxGlossLength) gloss = gloss[..CedictLine.MaxGlossLength];
            if (!result.TryGetValue(heads[1], out var known) || rank < known.Rank)
                result[heads[1]] = new Entry(rank, gloss);
        }
        return result;
    }
}
