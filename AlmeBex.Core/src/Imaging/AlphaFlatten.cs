namespace AlmeBex.Core.Imaging;

/// <summary>
/// Flattens a BGRA buffer onto an opaque white surface so the alpha byte stops
/// influencing export encoders (PNG, JPEG, TIFF) that interpret the fourth channel as straight alpha.
/// </summary>
public static class AlphaFlatten
{
    /// <summary>Blends the colour channels toward white by their alpha and forces every alpha byte opaque.</summary>
    public static void OntoWhite(byte[] bgra)
    {
        // Exit early so a null buffer is never touched.
        if (bgra is null)
        {
            // Bail out silently because no pixels exist to flatten.
            return;
        }

        // Leave trailing bytes that do not form a whole four-byte pixel alone.
        int remainder = bgra.Length % 4;

        // Walk the buffer one four-byte pixel at a time.
        for (int index = 0; index < bgra.Length - remainder; index += 4)
        {
            // Read the pixel's alpha byte so it can weight the blend toward white.
            byte alphaByte = bgra[index + 3];

            // Skip the pixel when it is already opaque so the blend never fires for it.
            if (alphaByte == 255)
            {
                // Leave the opaque pixel untouched because the source colour already represents the surface.
                continue;
            }

            // Turn the alpha byte into a weight between 0 and 1.
            float alpha = alphaByte / 255f;

            // Compute the white weight so the blended channel tends to the surface as alpha falls.
            float whiteWeight = 1f - alpha;

            // Blue channel carries the source colour fading toward the white surface.
            bgra[index] = (byte)(bgra[index] * alpha + 255f * whiteWeight);

            // Green channel carries the source colour fading toward the white surface.
            bgra[index + 1] = (byte)(bgra[index + 1] * alpha + 255f * whiteWeight);

            // Red channel carries the source colour fading toward the white surface.
            bgra[index + 2] = (byte)(bgra[index + 2] * alpha + 255f * whiteWeight);

            // Pin the alpha channel opaque last so export encoders see a fully opaque pixel.
            bgra[index + 3] = 255;
        }
    }
}
