using SkiaSharp;

namespace AlmeBex.Core.Documents.Fonts;

/// <summary>The app's font families, and the system faces that stand in when a family isn't installed.</summary>
public static class AlmeBexFonts
{
    public const string Nunito = "Nunito";
    public const string NotoSansSC = "Noto Sans SC";

    /// <summary>The PostScript names of the families' regular faces.</summary>
    public static class PostScriptName
    {
        public const string Nunito = "Nunito-Regular";
        public const string NotoSansSC = "NotoSansSC-Regular";
    }

    /// <summary>
    /// The font file of the installed face that best serves <paramref name="family"/>: the family itself,
    /// else for <see cref="NotoSansSC"/> a face that has Chinese characters, else the system's sans face;
    /// each a TrueType font file (sfnt version 0x00010000 with a glyf table), which the PDF writer reads and subsets.
    /// </summary>
    public static byte[] SystemFaceBytes(string family)
    {
        var manager = SKFontManager.Default;
        var faces = new[] { manager.MatchFamily(family) }.AsEnumerable();
        if (family == NotoSansSC)
        {
            faces = faces.Append(manager.MatchCharacter('字'))
                .Concat(manager.FontFamilies.Select(installed => manager.MatchFamily(installed)))
                .Where(face => face?.ContainsGlyph('字') == true);
        }

        return faces.Append(manager.MatchFamily("DejaVu Sans")).Append(SKTypeface.Default)
            .Select(TrueTypeBytes).First(bytes => bytes is not null)!;
    }

    private static byte[]? TrueTypeBytes(SKTypeface? typeface)
    {
        using var face = typeface;
        if (face is null || !face.GetTableTags().Contains(0x676C7966u)) return null; // 'glyf'
        using var stream = face.OpenStream();
        var bytes = new byte[stream.Length];
        stream.Read(bytes, bytes.Length);
        return bytes is [0, 1, 0, 0, ..] ? bytes : null;
    }
}
