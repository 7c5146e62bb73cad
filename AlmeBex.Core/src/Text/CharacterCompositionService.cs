/*
 * Loads a gzip-compressed, tab-separated table of radicals and characters on first use and answers
 * what one character is made of. Ensure runs Load once under a lock. Load fills three local
 * dictionaries and publishes them, and byRadical's presence is the loaded signal. Of reads the
 * character row, resolves its radical and full form, and splits the component string into parts.
 * Each part gets the meaning of a radical filed under that glyph, or an empty meaning.
 */
using System.IO.Compression;
using System.Text;

namespace AlmeBex.Core.Text;

public sealed class CharacterCompositionService : ICharacterCompositionService
{
    private const string resource = "character-composition.tsv.gz";

    private readonly ICedictService cedict;
    private readonly object sync = new();
    private Dictionary<string, Radical>? byRadical;
    private bool failed;
    private Dictionary<string, Entry>? glyphs;
    private Dictionary<string, string>? radicalFullForms;

    public CharacterCompositionService(ICedictService? cedict = null)
    {
        this.cedict = cedict ?? CedictService.Default;
    }

    private static readonly CharacterCompositionService shared = new();

    public static CharacterCompositionService Default => shared;

    // File presence alone is not warmth: an unreadable or truncated table still has its resource, and
    // reporting that as available would bind the screen's unavailable flag to an empty dictionary.
    public bool IsAvailable { get { Ensure(); return byRadical is { Count: > 0 }; } }

    /// <summary>What one character is made of; null when the table has no row for it.</summary>
    public CharacterComposition? Of(string character)
    {
        Ensure();
        if (glyphs is null || !glyphs.TryGetValue(character, out var entry))
            return null;
        // A radical key with no radical row still yields a part: the key as glyph, empty meaning,
        // number 0, not simplified.
        var radical = byRadical is not null && byRadical.TryGetValue(entry.RadicalKey, out var r)
            ? r : new Radical(entry.RadicalKey, string.Empty, 0, false);
        // The components are stored as one string of glyphs; each glyph is a part.
        var parts = entry.Components.EnumerateRunes()
            .Where(rune => !Rune.IsWhiteSpace(rune) && !Rune.IsPunctuation(rune))
            .Select(rune => rune.ToString())
            .Select(glyph => new CharacterPart(glyph, byRadical is not null && byRadical.TryGetValue(glyph, out var pr) ? pr.Meaning : string.Empty))
            .ToList();
        // A full form exists only for a simplified radical whose row has a non-empty sixth column.
        string? fullForm = radicalFullForms is not null && radicalFullForms.TryGetValue(entry.RadicalKey, out var f) ? f : null;
        return new CharacterComposition(character, new CharacterPart(radical.Glyph, radical.Meaning), radical.Number,
            radical.Simplified, entry.Residual, entry.Total, fullForm, parts);
    }

    private readonly record struct Radical(string Glyph, string Meaning, int Number, bool Simplified);

    private readonly record struct Entry(string RadicalKey, int Residual, int? Total, string Components);

    private void Ensure()
    {
        if (byRadical != null || failed)
            return;
        lock (sync)
        {
            // Rechecked inside the lock so a thread that waited while another loaded does not load
            // again; a failure leaves empty maps, is not retried, and keeps IsAvailable false.
            if (byRadical != null || failed)
                return;
            try { Load(); }
            catch (Exception ex) { failed = true; byRadical = []; glyphs = []; Diagnostics.ChineseDiagnostics.Trace("composition.load.failed", new Dictionary<string, string?> { ["error"] = ex.Message }); }
        }
    }

    private void Load()
    {
        var radicals = new Dictionary<string, Radical>(StringComparer.Ordinal);
        var characters = new Dictionary<string, Entry>(StringComparer.Ordinal);
        var fullForms = new Dictionary<string, string>(StringComparer.Ordinal);
        using (var gz = new GZipStream(AlmeBexCore.Resources.OpenBinary(resource), CompressionMode.Decompress))
        using (var reader = new StreamReader(gz, Encoding.UTF8))
        {
            while (reader.ReadLine() is { } line)
            {
                if (line.Length == 0 || line[0] == '#')
                    continue;
                // A radical row is r, glyph, meaning, number, simplified flag ("1" means
                // simplified), optional full form; a character row is c, character, radical key,
                // residual strokes, total strokes, optional components. Rows with fewer than five
                // fields are skipped.
                var parts = line.Split('\t');
                if (parts.Length < 5)
                    continue;
                if (parts[0] == "r")
                {
                    // Filed under the compatibility-normalised key while the row's own glyph is
                    // kept for display; a later row with the same key replaces an earlier one, and
                    // an unparseable number drops the row.
                    var key = CedictService.TraditionalKey(parts[1]);
                    if (!int.TryParse(parts[3], out var number))
                        continue;
                    var simplified = parts[4] == "1";
                    radicals[key] = new Radical(parts[1], parts[2], number, simplified);
                    if (simplified && parts.Length > 5 && parts[5].Length > 0)
                        fullForms[key] = parts[5];
                }
                else if (parts[0] == "c")
                {
                    if (!int.TryParse(parts[3], out var residual))
                        continue;
                    characters[parts[1]] = new Entry(
                        parts[2],
                        residual,
                        int.TryParse(parts[4], out var total) ? total : null,
                        parts.Length > 5 ? parts[5] : string.Empty);
                }
            }
        }
        glyphs = characters;
        radicalFullForms = fullForms;
        // Assigned last, so byRadical is non-null only after the glyph and full-form maps are set.
        byRadical = radicals;
    }
}
