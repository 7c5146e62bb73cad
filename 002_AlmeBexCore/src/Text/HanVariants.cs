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
}
