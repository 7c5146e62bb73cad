using AlmeBex.Core.Appearance;
using SkiaSharp;
using Velbelor.Charting;

namespace AlmeBex.Services;

/// <summary>A header hairline of a chart: its ink and how far it moves the plot down.</summary>
public sealed record ChromeHairline(SKColor Color, float Place);

/// <summary>Recolours a rendered chart's chrome into a reading scheme's chart inks.</summary>
public static class ChromeInk
{
    /// <summary>The header hairline in <paramref name="ink"/>'s axis ink at <paramref name="alpha"/>; it takes one pixel.</summary>
    public static ChromeHairline Hairline(ChartInk ink, int alpha)
        => new(SKColor.Parse((ink ?? ChartInk.Day).Axis).WithAlpha((byte)alpha), 1f);

    /// <summary>
    /// The PNG <paramref name="png"/>, drawn in the dark theme, with each pixel of the dark theme's
    /// background, text, muted text and axis inks replaced by <paramref name="ink"/>'s.
    /// <paramref name="density"/> is the pixels per CSS pixel it was drawn at.
    /// </summary>
    public static byte[] Relayer(byte[] png, ChartInk ink, double density)
    {
        var dark = new PlotTheme.Dark();
        var map = new Dictionary<SKColor, SKColor>
        {
            [Sk(dark.Background)] = SKColor.Parse(ink.Background),
            [Sk(dark.Ink.Text)] = SKColor.Parse(ink.Text),
            [Sk(dark.Ink.MutedText)] = SKColor.Parse(ink.MutedText),
            [Sk(dark.Ink.Axis)] = SKColor.Parse(ink.Axis),
        };
        using var bitmap = SKBitmap.Decode(png);
        if (bitmap is null)
        {
            return png;
        }

        var pixels = bitmap.Pixels;
        for (var i = 0; i < pixels.Length; i++)
        {
            if (map.TryGetValue(pixels[i], out var to))
            {
                pixels[i] = to;
            }
        }

        bitmap.Pixels = pixels;
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    private static SKColor Sk(PlotColor c) => new(c.R, c.G, c.B, c.A);
}
