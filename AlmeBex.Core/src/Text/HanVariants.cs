using System.IO.Compression;

namespace AlmeBex.Core.Text;

// Taiwan standard variants (異體字), as CC-CEDICT names them.
public static class HanVariants
{
    // Rides in the gzip CC-CEDICT archive.
    private const string resource = "cedict.u8.gz";

    /// <summary>
    /// A single static lock guards the one catalog shared by the whole process.
    /// </summary>
    private static readonly object sync = new();
    private static Dictionary<int, string>? catalog;
    private static bool failed;

    /// <summary>True when CC-CEDICT names the glyph a variant of another.</summary>
    public static bool IsKnown(string glyph)
    {
        if (string.IsNullOrEmpty(glyph)) return false;
        var map = Catalog();
        return map.ContainsKey(char.ConvertToUtf32(glyph, 0));
    }

    /// <summary>Loaded once; a failed load leaves an empty catalog and is not retried.</summary>
    private static Dictionary<int, string> Catalog()
    {
        lock (sync)
        {
            if (catalog is not null) return catalog;
            var map = new Dictionary<int, string>();
            if (!failed)
            {
                try
                {
                    using var gz = new GZipStream(AlmeBexCore.Resources.OpenBinary(resource), CompressionMode.Decompress);
                    using var reader = new StreamReader(gz, System.Text.Encoding.UTF8);
                    while (reader.ReadLine() is { } line)
                    {
                        var at = line.IndexOf("/variant of ", StringComparison.Ordinal);
                        if (line.Length == 0 || line[0] == '#' || at < 0) continue;
                        var target = line[(at + 12)..].Split('|', '[', '/')[0].Trim();
                        map.TryAdd(char.ConvertToUtf32(line, 0), target);
                    }
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException)
                {
                    failed = true;
                }
            }
            return catalog = map;
        }
    }
}
