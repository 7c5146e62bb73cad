namespace AlmeBex.Converters;

/// <summary>Font sizes in pixels (96 per inch) from heights in points (72 per inch).</summary>
internal static class DefaultFontSize
{
    internal const float BasePoints = 12f;

    internal static double FontSize(float points = BasePoints) => points * 96.0 / 72.0;
}
