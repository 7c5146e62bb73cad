/*
 * Parses the font bytes into an SfntFont once, then eagerly reads the vertical metrics, the
 * bounding box and the cap height, and builds a Unicode-to-glyph dictionary from the cmap table,
 * all in the constructor. A required table that is missing or too short throws
 * InvalidDataException through Table before any face exists. The cap height alone reads its table
 * through GetTable directly, so a missing OS/2 table falls back to an estimate instead of
 * throwing.
 */
using System.IO.Compression;
using System.Runtime.CompilerServices;

namespace AlmeBex.Core.Documents.Fonts;

public sealed partial class FontFace
{
    private readonly Dictionary<int, int> charMap;
    private readonly ReadOnlyMemory<byte> data;
    private readonly SfntFont sfnt;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public FontFace(string id, string postScriptName, ReadOnlyMemory<byte> bytes)
    {
        // Stored without copying; SfntFont makes its own copy, so Data and Sfnt may refer to
        // separate buffers.
        data = bytes;
        // Must run before the reads below, which all take their values from the parsed sfnt.
        sfnt = new SfntFont(data);
        // A null id becomes the empty string.
        Id = id ?? "";
        // A blank name falls back to the normalized id; otherwise it is trimmed, so "  Foo-Bold "
        // becomes "Foo-Bold".
        PostScriptName = !string.IsNullOrWhiteSpace(postScriptName)
            ? postScriptName.Trim()
            : FontName.Normalize(id ?? "");
        charMap = BuildCharMap(sfnt);
        Ascender = ReadAscender(sfnt);
        Descender = ReadDescender(sfnt);
        BoundingBox = ReadBoundingBox(sfnt);
        CapHeight = ReadCapHeight(sfnt);
    }

    /// <summary>A face read from a TrueType (sfnt) font file.</summary>
    public static FontFace FromTrueType(string id, string postScriptName, byte[] bytes) => new(id, postScriptName, bytes);

    internal ReadOnlyMemory<byte> Data
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => data;
    }

    internal SfntFont Sfnt
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => sfnt;
    }

    public string Id
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get;
    }

    public string PostScriptName
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get;
    }

    public ushort UnitsPerEm
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => sfnt.UnitsPerEm;
    }

    public short Ascender
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get;
    }

    public short Descender
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get;
    }

    public (short XMin, short YMin, short XMax, short YMax) BoundingBox
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get;
    }

    public short CapHeight
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get;
    }

    /// <summary>
    /// Both hhea reads need 8 bytes, which covers the descender's two bytes at offsets 6 and 7.
    /// </summary>
    private static short ReadAscender(SfntFont font) => SfntFont.S16(Table(font, "hhea", 8), 4);

    private static short ReadDescender(SfntFont font) => SfntFont.S16(Table(font, "hhea", 8), 6);

    private static (short, short, short, short) ReadBoundingBox(SfntFont font)
    {
        var head = Table(font, "head", 44);
        // The head table holds xMin, yMin, xMax and yMax at 36, 38, 40 and 42; a minimum length of
        // 44 keeps the last read in range.
        return (SfntFont.S16(head, 36), SfntFont.S16(head, 38), SfntFont.S16(head, 40), SfntFont.S16(head, 42));
    }

    /// <summary>OS/2 sCapHeight (version 2 on); 70% of the em for older fonts that do not record it.</summary>
    private static short ReadCapHeight(SfntFont font)
    {
        var os2 = font.GetTable("OS/2");
        // A length of at least 90 keeps the read at 88 in range. With no usable value, a 2048-unit
        // em gives 1433.6, which the cast truncates to 1433.
        return os2 is { Length: >= 90 } t && SfntFont.U16(t.Span, 0) >= 2
            ? SfntFont.S16(t.Span, 88)
            : (short)(font.UnitsPerEm * 0.7);
    }

    private static ReadOnlySpan<byte> Table(SfntFont font, string tag, int minLength)
    {
        // Same checks as SfntFont's Required, but static, so it works on any SfntFont passed in.
        var table = font.GetTable(tag) ?? throw new InvalidDataException($"Font has no '{tag}' table.");
        if (table.Length < minLength) throw new InvalidDataException($"Table '{tag}' is too short.");
        return table.Span;
    }

    /// <summary>
    /// Unicode to glyph from the cmap: the full-repertoire subtable (format 12) when there is one,
    /// else the BMP one (format 4).
    /// </summary>
    private static Dictionary<int, int> BuildCharMap(SfntFont font)
    {
        var map = new Dictionary<int, int>();
        var cmap = Table(font, "cmap", 4);
        int format4 = -1, format12 = -1;
        // The cmap header stores the record count at offset 2, followed by 8-byte encoding records
        // starting at offset 4.
        for (int i = 0, n = SfntFont.U16(cmap, 2); i < n; i++)
        {
            var record = 4 + (8 * i);
            int platform = SfntFont.U16(cmap, record), encoding = SfntFont.U16(cmap, record + 2);
            var offset = (int)SfntFont.U32(cmap, record + 4);
            // Only Unicode subtables are considered: platform 0 with any encoding, or platform 3
            // with encoding 1 or 10.
            if (platform != 0 && !(platform == 3 && encoding is 1 or 10)) continue;
            var format = SfntFont.U16(cmap, offset);
            // The first subtable of each format wins; later ones of the same format are ignored.
            if (format == 12 && format12 < 0) format12 = offset;
            if (format == 4 && format4 < 0) format4 = offset;
        }

        if (format12 >= 0)
        {
            // Format 12 stores its group count at 12 and 12-byte groups from 16. A group
            // 0x41..0x43 starting at glyph 10 maps A, B and C to 10, 11 and 12; later groups
            // overwrite earlier duplicates.
            var groups = (int)SfntFont.U32(cmap, format12 + 12);
            for (var g = 0; g < groups; g++)
            {
                var at = format12 + 16 + (12 * g);
                uint start = SfntFont.U32(cmap, at), end = SfntFont.U32(cmap, at + 4), glyph = SfntFont.U32(cmap, at + 8);
                for (var c = start; c <= end; c++)
                    map[(int)c] = (int)(glyph + (c - start));
            }
        }
        else if (format4 >= 0)
        {
            // The header stores twice the segment count at 6. The arrays follow in the order end
            // codes, a 2-byte pad, start codes, deltas, range offsets.
            var segments = SfntFont.U16(cmap, format4 + 6) / 2;
            var ends = format4 + 14;
            var starts = ends + (2 * segments) + 2;
            var deltas = starts + (2 * segments);
            var rangeOffsets = deltas + (2 * segments);
            for (var s = 0; s < segments; s++)
            {
                int start = SfntFont.U16(cmap, starts + (2 * s)), end = SfntFont.U16(cmap, ends + (2 * s));
                int delta = SfntFont.S16(cmap, deltas + (2 * s)), rangeOffset = SfntFont.U16(cmap, rangeOffsets + (2 * s));
                // Code 0xFFFF is never mapped, even when a segment covers it.
                for (var c = start; c <= end && c != 0xFFFF; c++)
                {
                    int glyph;
                    if (rangeOffset == 0)
                    {
                        // The sum wraps modulo 65536: c 0x41 with delta -0x3E gives glyph 3.
                        glyph = (c + delta) & 0xFFFF;
                    }
                    else
                    {
                        // A range offset is measured from its own entry in the range offset array,
                        // so the glyph lies at that entry plus rangeOffset plus two bytes per code
                        // past start.
                        var at = rangeOffsets + (2 * s) + rangeOffset + (2 * (c - start));
                        glyph = SfntFont.U16(cmap, at);
                        if (glyph != 0) glyph = (glyph + delta) & 0xFFFF;
                    }
                    // Glyph 0 is not stored, so such codes simply have no entry.
                    if (glyph != 0) map[c] = glyph;
                }
            }
        }
        return map;
    }
}
