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
    /// else for <see cref="NotoSansSC"/> a face that has Chinese characters, else the system's sans face.
    /// </summary>
    public static byte[] SystemFaceBytes(string family)
    {
        var typeface = SKFontManager.Default.MatchFamily(family);
        if (family == NotoSansSC && typeface?.ContainsGlyph('字') != true)
        {
            typeface?.Dispose();
            typeface = SKFontManager.Default.MatchCharacter('字');
        }

        using var face = typeface ?? SKFontManager.Default.MatchFamily("DejaVu Sans") ?? SKTypeface.Default;
        using var stream = face.OpenStream();
        var bytes = new byte[stream.Length];
        stream.Read(bytes, bytes.Length);
        return bytes;
    }
}
