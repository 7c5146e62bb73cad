using System.Runtime.CompilerServices;

namespace AlmeBex.Core.Documents.Fonts;

public sealed partial class SfntFont
{
    private const uint TrueTypeVersion = 65536u;
    private const uint AppleTrueTypeTag = 1953658213u;
    private const uint OpenTypeCffTag = 1330926671u;

    private readonly ReadOnlyMemory<byte> data;
    private readonly Dictionary<string, TableRecord> tables;
    private int? cachedValue;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public SfntFont(ReadOnlyMemory<byte> data)
    {
        // ToArray copies, so later writes to the caller's buffer do not change the parsed font.
        byte[] bytes = data.ToArray();
        this.data = new ReadOnlyMemory<byte>(bytes);
        tables = ReadTableDirectory(bytes);
        // Element 0 is units per em and element 1 the loca format flag; any nonzero flag means
        // long offsets.
        int[] headGlyphIndex = UnitsPerEmAndGlyphIndex(bytes);
        UnitsPerEm = (ushort)headGlyphIndex[0];
        LongLocaFormat = headGlyphIndex[1] != 0;
        GlyphCount = ReadGlyphCount(bytes);
        HorizontalMetricsCount = ReadHorizontalMetricsCount(bytes);
    }

    public ushort UnitsPerEm
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get;
    }

    public int GlyphCount
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get;
    }

    public int HorizontalMetricsCount
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get;
    }

    public bool LongLocaFormat
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get;
    }

    /// <summary>
    /// Sorted ordinally so the order is the same on every call and in every culture, regardless of
    /// dictionary order.
    /// </summary>
    public IEnumerable<string> Tags
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => tables.Keys.OrderBy(static tag => tag, StringComparer.Ordinal);
    }

    /// <summary>
    /// Offset and Length locate one table inside the font data.
    /// </summary>
    private readonly record struct TableRecord : IEquatable<TableRecord>
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public TableRecord(int Offset, int Length)
        {
            this.Offset = Offset;
            this.Length = Length;
        }

        public int Offset
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            init;
        }

        public int Length
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            init;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Deconstruct(out int Offset, out int Length)
        {
            Offset = this.Offset;
            Length = this.Length;
        }
    }
}
