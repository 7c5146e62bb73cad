/*
 * Reads header facts from a TrueType or OpenType font. The constructor copies the input and maps
 * each table tag to its offset and length. It then reads unitsPerEm and the loca format from head,
 * the glyph count from maxp and the metrics count from hhea. A bad version, a truncated directory,
 * a table past the end, or a missing or short table throws InvalidDataException, so construction
 * either yields all four values or throws.
 */
using System.Runtime.CompilerServices;

namespace AlmeBex.Core.Documents.Fonts;

public sealed partial class SfntFont
{
    /// <summary>
    /// 65536 is 0x00010000, the sfnt version for TrueType outlines; the two other constants are the
    /// other version values ReadTableDirectory accepts.
    /// </summary>
    private const uint TrueTypeVersion = 65536u;
    private const uint AppleTrueTypeTag = 1953658213u;
    private const uint OpenTypeCffTag = 1330926671u;

    private readonly ReadOnlyMemory<byte> data;
    private readonly Dictionary<string, TableRecord> tables;
    private int? cachedValue;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public SfntFont(ReadOnlyMemory<byte> data)
    {
        // ToArray makes a private copy, so later changes to the caller's buffer cannot shift table
        // contents under this instance.
        byte[] bytes = data.ToArray();
        this.data = new ReadOnlyMemory<byte>(bytes);
        // This must run before the reads below, because Required goes through GetTable, which
        // needs both tables and data already set.
        tables = ReadTableDirectory(bytes);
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
    /// Keys are sorted by ordinal comparison and evaluated lazily, so each enumeration sorts them
    /// again.
    /// </summary>
    public IEnumerable<string> Tags
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => tables.Keys.OrderBy(static tag => tag, StringComparer.Ordinal);
    }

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

    /// <summary>The bytes of one table, or null when the font has none by that tag.</summary>
    internal ReadOnlyMemory<byte>? GetTable(string tag) =>
        tables.TryGetValue(tag, out var t) ? data.Slice(t.Offset, t.Length) : null;

    /// <summary>
    /// These read big-endian values starting at the given offset; a span with fewer than 2 or 4
    /// bytes left throws ArgumentOutOfRangeException.
    /// </summary>
    internal static ushort U16(ReadOnlySpan<byte> s, int at) => System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(s[at..]);

    internal static short S16(ReadOnlySpan<byte> s, int at) => System.Buffers.Binary.BinaryPrimitives.ReadInt16BigEndian(s[at..]);

    internal static uint U32(ReadOnlySpan<byte> s, int at) => System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(s[at..]);

    /// <summary>The table records after the offset table; throws for data that is not a TrueType or OpenType font.</summary>
    private static Dictionary<string, TableRecord> ReadTableDirectory(byte[] bytes)
    {
        if (bytes.Length < 12) throw new InvalidDataException("Not an sfnt font: too short.");
        var version = U32(bytes, 0);
        if (version != TrueTypeVersion && version != AppleTrueTypeTag && version != OpenTypeCffTag)
            throw new InvalidDataException($"Not an sfnt font: version 0x{version:X8}.");
        int count = U16(bytes, 4);
        var result = new Dictionary<string, TableRecord>(count, StringComparer.Ordinal);
        for (var i = 0; i < count; i++)
        {
            // Each directory record is 16 bytes after the 12-byte header: tag, a skipped checksum,
            // offset, then length. With 3 tables the records start at 12, 28 and 44.
            var at = 12 + (16 * i);
            if (at + 16 > bytes.Length) throw new InvalidDataException("Truncated table directory.");
            var tag = System.Text.Encoding.ASCII.GetString(bytes, at, 4);
            var offset = U32(bytes, at + 8);
            var length = U32(bytes, at + 12);
            // The sum is taken as ulong so a large offset plus length cannot wrap. Passing this
            // check keeps both values within the array, so the int casts below keep their values.
            if (offset + (ulong)length > (ulong)bytes.Length) throw new InvalidDataException($"Table '{tag}' runs past the end.");
            // A repeated tag overwrites the earlier record, so the last one in the directory wins.
            result[tag] = new TableRecord((int)offset, (int)length);
        }
        return result;
    }

    private ReadOnlySpan<byte> Required(string tag, int minLength)
    {
        var table = GetTable(tag) ?? throw new InvalidDataException($"Font has no '{tag}' table.");
        // Callers pass a length that covers the fields they read, for example 36 for hhea, whose
        // field is read at offset 34.
        if (table.Length < minLength) throw new InvalidDataException($"Table '{tag}' is too short.");
        return table.Span;
    }

    /// <summary>head: unitsPerEm and indexToLocFormat.</summary>
    private int[] UnitsPerEmAndGlyphIndex(byte[] bytes) => [U16(Required("head", 54), 18), S16(Required("head", 54), 50)];

    /// <summary>maxp: numGlyphs.</summary>
    private int ReadGlyphCount(byte[] bytes) => U16(Required("maxp", 6), 4);

    /// <summary>hhea: numberOfHMetrics.</summary>
    private int ReadHorizontalMetricsCount(byte[] bytes) => U16(Required("hhea", 36), 34);
}
