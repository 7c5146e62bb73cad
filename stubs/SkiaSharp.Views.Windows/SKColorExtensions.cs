// Stands in for SkiaSharp.Views.Windows' colour conversion.
namespace SkiaSharp.Views.Windows;

public static class SKColorExtensions
{
    public static global::Windows.UI.Color ToColor(this SKColor color)
        => global::Windows.UI.Color.FromArgb(color.Alpha, color.Red, color.Green, color.Blue);
}
