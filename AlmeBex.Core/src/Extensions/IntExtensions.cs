namespace AlmeBex.Core.Extensions;

public static class IntExtensions
{
    /// <summary>The value held inside <paramref name="min"/>..<paramref name="max"/>.</summary>
    public static int Clamp(this int value, int min, int max) => Math.Clamp(value, min, max);
}
