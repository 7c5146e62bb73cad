using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Windows.UI;

namespace AlmeBex.Converters;

/// <summary>The AlmeBex brand colours beside the named colours, and the colour arithmetic the converters use.</summary>
public static partial class BrandColorExtensions
{
    extension(Colors)
    {
        public static Color Leaf => Color.FromArgb(255, 0x3E, 0x8E, 0x5A);
        public static Color Water => Color.FromArgb(255, 0x2F, 0x6F, 0xA8);
        public static Color Stone => Color.FromArgb(255, 0x8C, 0x8A, 0x80);
        public static Color Ink => Color.FromArgb(255, 0xF2, 0xF2, 0xF2);
        public static Color CoolMaroon => Color.FromArgb(255, 0x7B, 0x3F, 0x4A);
    }

    /// <summary>Half way towards white.</summary>
    public static Color Lightened(this Color color) => color.Lerp(Colors.White, 0.5);

    /// <summary><paramref name="t"/> = 0 gives <paramref name="from"/>, 1 gives <paramref name="to"/>.</summary>
    public static Color Lerp(this Color from, Color to, double t)
    {
        t = Math.Clamp(t, 0, 1);
        byte Mix(byte a, byte b) => (byte)Math.Round(a + (b - a) * t);
        return Color.FromArgb(Mix(from.A, to.A), Mix(from.R, to.R), Mix(from.G, to.G), Mix(from.B, to.B));
    }

    public static string ToHex(this Color color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}";

    /// <summary>The first six hex digits of <paramref name="hex"/> as a colour; black when there are none.</summary>
    public static Color ToColor(this string hex, int alpha = 255)
    {
        var digits = HexDigits().Match(hex);
        if (!digits.Success) return Color.FromArgb((byte)alpha, 0, 0, 0);
        var rgb = int.Parse(digits.Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return Color.FromArgb((byte)alpha, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    }

    [GeneratedRegex("[0-9a-fA-F]{6}")]
    private static partial Regex HexDigits();
}

/// <summary>Where a piece of work stands, as StatusBrushConverter colours it.</summary>
public enum Status
{
    Pending,
    PendingReview,
    Active,
    Complete,
}

/// <summary>A character of the reading box; recorded once the reader has read it aloud.</summary>
public sealed class ReadingBoxCharViewModel
{
    public bool IsRecorded { get; init; }
}

/// <summary>A word of the reading text and its recording, while it may be playing.</summary>
public sealed class WordViewModel
{
    public bool IsPlaying { get; init; }

    public WordRecording? Recording { get; init; }
}

public sealed record WordRecording(SkiaSharp.SKColor? Colour);

public sealed partial class CharAlignmentColorConverter
{
    public object ConvertBack(object value, Type targetType, object parameter, string language) => throw new NotSupportedException();
}

public sealed partial class CharAlignmentDecorationConverter
{
    public object ConvertBack(object value, Type targetType, object parameter, string language) => throw new NotSupportedException();
}

public sealed partial class ReadingCharBackgroundConverter
{
    public object ConvertBack(object value, Type targetType, object parameter, string language) => throw new NotSupportedException();
}

public sealed partial class ReadingCharForegroundConverter
{
    public object ConvertBack(object value, Type targetType, object parameter, string language) => throw new NotSupportedException();
}

public sealed partial class ReadingCharSelectionBrushConverter
{
    public object ConvertBack(object value, Type targetType, object parameter, string language) => throw new NotSupportedException();
}

/// <summary>Shows an alignment's text, or nothing when it has none.</summary>
public sealed partial class CharAlignmentDisplayConverter
{
    public object Convert(object value, Type targetType, object parameter, string language) => value?.ToString() ?? string.Empty;

    public object ConvertBack(object value, Type targetType, object parameter, string language) => throw new NotSupportedException();
}

public sealed partial class BoolToVisibilityConverter
{
    public object ConvertBack(object value, Type targetType, object parameter, string language) => value is Visibility.Visible;
}

/// <summary>Only a boxed true collapses; false, null and non-bool values show.</summary>
public sealed partial class InverseBoolToVisibilityConverter
{
    public object Convert(object value, Type targetType, object parameter, string language) =>
        value is true ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, string language) => value is not Visibility.Visible;
}

public sealed partial class StatusBrushConverter
{
    public object ConvertBack(object value, Type targetType, object parameter, string language) => throw new NotSupportedException();
}

public sealed partial class ScoreBrushConverter
{
    public object ConvertBack(object value, Type targetType, object parameter, string language) => throw new NotSupportedException();
}

public sealed partial class HexToBrushConverter
{
    public object ConvertBack(object value, Type targetType, object parameter, string language) => throw new NotSupportedException();
}

/// <summary>A page image path (or URI) as an image source.</summary>
public sealed partial class DisplayImageSourceConverter
{
    public object Convert(object value, Type targetType, object parameter, string language) => value switch
    {
        string { Length: > 0 } path => new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(path, UriKind.RelativeOrAbsolute)),
        Uri uri => new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(uri),
        _ => null!,
    };

    public object ConvertBack(object value, Type targetType, object parameter, string language) => throw new NotSupportedException();
}

/// <summary>
/// Line-box margins for text set at a font size (the value): a snug box trims the half-leading above
/// and below, a typographic box keeps it.
/// </summary>
public sealed partial class SnugLineBoxMarginConverter
{
    public object Convert(object value, Type targetType, object parameter, string language) =>
        value is double size ? new Thickness(0, -size * 0.2, 0, -size * 0.2) : new Thickness(0);

    public object ConvertBack(object value, Type targetType, object parameter, string language) => throw new NotSupportedException();
}

public sealed partial class TypographicLineBoxMarginConverter
{
    public object Convert(object value, Type targetType, object parameter, string language) =>
        value is double size ? new Thickness(0, size * 0.1, 0, size * 0.1) : new Thickness(0);

    public object ConvertBack(object value, Type targetType, object parameter, string language) => throw new NotSupportedException();
}
