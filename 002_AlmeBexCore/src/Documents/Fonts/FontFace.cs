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
}
