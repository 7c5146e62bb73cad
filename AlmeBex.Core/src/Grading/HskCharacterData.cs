/*
 * Maps each character's Unicode code point to an HSK band, in one table for the 2.0 levels and one
 * for the 3.0 levels. A shared instance is built from an embedded CSV the first time Default is
 * read. Callers can also pass their own tables to the constructor.
 */
namespace AlmeBex.Core.Grading;

/// <summary>HSK 2.0 and 3.0 character levels, loaded from an embedded resource.</summary>
public sealed partial class HskCharacterData
{
    public const int MaxHsk2Band = 6;
    public const int MaxHsk3Band = 9;

    /// <summary>
    /// Keys come from char.ConvertToUtf32, so a character outside the Basic Multilingual Plane is
    /// one key rather than two surrogates.
    /// </summary>
    private readonly IReadOnlyDictionary<int, byte> hsk2;
    private readonly IReadOnlyDictionary<int, byte> hsk3;
    /// <summary>
    /// Load runs only when Default is first read, and in Lazy's default thread-safety mode it runs
    /// once even when several threads read Default at the same time.
    /// </summary>
    private static readonly System.Lazy<HskCharacterData> defaultData = new(Load);
    private const string resourceName = "hsk-characters.csv";

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public HskCharacterData(IReadOnlyDictionary<int, byte> hsk2, IReadOnlyDictionary<int, byte> hsk3)
    {
        this.hsk2 = hsk2;
        this.hsk3 = hsk3;
    }

    public int Hsk2Count
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get => hsk2.Count;
    }

    public int Hsk3Count
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get => hsk3.Count;
    }

    public static HskCharacterData Default
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get => defaultData.Value;
    }

    /// <summary>
    /// Reads the resource's "character,hsk2,hsk3" rows (a blank band leaves the character out of
    /// that list). A build without the resource grades against empty lists.
    /// </summary>
    private static HskCharacterData Load()
    {
        var hsk2 = new Dictionary<int, byte>();
        var hsk3 = new Dictionary<int, byte>();
        try
        {
            using var reader = new StreamReader(AlmeBexCore.Resources.OpenBinary(resourceName));
            while (reader.ReadLine() is { } line)
            {
                var parts = line.Split(',');
                // Skips rows with fewer than three fields, rows whose first field is empty, and
                // comment rows starting with '#'.
                if (parts.Length < 3 || parts[0].Length == 0 || parts[0][0] == '#') continue;
                // Only the first character of the first field becomes the key; anything after it
                // is ignored.
                var key = char.ConvertToUtf32(parts[0], 0);
                // A band that does not parse or falls outside 1..MaxHsk2Band is dropped. For
                // example, "7" leaves the character out of the 2.0 table but can still place it in
                // the 3.0 table. A repeated character overwrites its earlier band.
                if (byte.TryParse(parts[1], out var band2) && band2 is >= 1 and <= MaxHsk2Band) hsk2[key] = band2;
                if (byte.TryParse(parts[2], out var band3) && band3 is >= 1 and <= MaxHsk3Band) hsk3[key] = band3;
            }
        }
        catch (FileNotFoundException)
        {
        }
        // If the resource is missing, the catch above still lets an instance be built, with empty
        // tables instead of an exception.
        return new HskCharacterData(hsk2, hsk3);
    }
}
