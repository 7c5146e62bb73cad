/*
 * Byte-level helpers for subsetting TrueType fonts: rewriting component glyph ids inside a
 * composite glyph in place, and writing big-endian integers to a stream.
 */
using System.IO;
using System.Runtime.CompilerServices;

namespace AlmeBex.Core.Documents.Fonts;

public static class TrueTypeSubsetter
{
    private const ushort ArgsAreWords = 1;
    private const ushort HasScale = 8;
    private const ushort MoreComponents = 32;
    private const ushort HasXYScale = 64;
    private const ushort HasTwoByTwo = 128;
    private static readonly string[] SubsetTables = ["glyf", "loca", "maxp", "cmap", "hhea", "hmtx"];

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void RemapCompositeGlyph(byte[] glyph, Dictionary<int, int> oldToNew)
    {
        if (glyph.Length < 14)
            return;

        // Components start after the 10-byte glyph header. Glyphs under 14 bytes cannot hold one
        // component's flags and id, so they are left alone.
        int offset = 10;
        ushort flags;
        do
        {
            if (offset + 4 > glyph.Length)
                return;

            flags = (ushort)((glyph[offset] << 8) | glyph[offset + 1]);
            int oldId = (glyph[offset + 2] << 8) | glyph[offset + 3];
            // Ids missing from the map stay unchanged; new ids are written as their low 16 bits.
            if (oldToNew.TryGetValue(oldId, out int newId))
            {
                glyph[offset + 2] = (byte)(newId >> 8);
                glyph[offset + 3] = (byte)newId;
            }

            offset += 4;
            // Example: flags 0x0021 set ArgsAreWords and MoreComponents, so the step is 4 + 4 = 8
            // bytes and the loop reads another component.
            offset += (flags & ArgsAreWords) != 0 ? 4 : 2;
            if ((flags & HasScale) != 0)
            {
                offset += 2;
            } else if ((flags & HasXYScale) != 0)
            {
                offset += 4;
            } else if ((flags & HasTwoByTwo) != 0)
            {
                offset += 8;
            }
        } while ((flags & MoreComponents) != 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void WriteUInt32(Stream s, uint value)
    {
        s.WriteByte((byte)(value >> 24));
        s.WriteByte((byte)(value >> 16));
        s.WriteByte((byte)(value >> 8));
        s.WriteByte((byte)value);
    }

    /// <summary>
    /// Writes only bits 31 to 16; for 0x00012345 it writes 0x00 then 0x01.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void WriteUpperUInt16(Stream s, uint value)
    {
        s.WriteByte((byte)(value >> 24));
        s.WriteByte((byte)(value >> 16));
    }
}
