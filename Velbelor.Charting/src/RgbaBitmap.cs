namespace Velbelor.Charting;

/// <summary>A rendered image: rows of straight (unpremultiplied) RGBA bytes, top row first.</summary>
public sealed record RgbaBitmap(int Width, int Height, byte[] Pixels)
{
    /// <summary>
    /// Divides each pixel's colour channels by its alpha (the fourth byte), e.g. 64,0,0,128 gives 128,0,0,128.
    /// Fully transparent pixels become 0,0,0,0.
    /// </summary>
    public static byte[] UnpremultiplyRgba(byte[] premultiplied)
    {
        var straight = new byte[premultiplied.Length];
        for (var i = 0; i + 3 < premultiplied.Length; i += 4)
        {
            var a = premultiplied[i + 3];
            straight[i + 3] = a;
            if (a == 0)
            {
                continue;
            }

            for (var c = 0; c < 3; c++)
            {
                straight[i + c] = (byte)Math.Min(255, (premultiplied[i + c] * 255 + a / 2) / a);
            }
        }

        return straight;
    }
}
