using System;
using AlmeBex.Core.Models;
using Microsoft.UI.Xaml.Data;
using Windows.UI.Text;

namespace AlmeBex.Converters;

/// <summary>
/// Converts a hex colour string, or null, into a brush used for shot picture
/// alignment markers (null falls back to the accent colour).
/// </summary>
public sealed partial class CharAlignmentColorConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, string language)
	{
		// Any non-string value, null included, falls back to the Leaf brand colour.
		return value is string hexString ? HexToBrushConverter.ConvertHexToBrush(hexString) : new Microsoft.UI.Xaml.Media.SolidColorBrush(BrandColours.Leaf);
	}
}

/// <summary>
/// Converts a hex colour string, or null, into the underline decoration text format
/// for marking shot picture alignment.
/// </summary>
public sealed partial class CharAlignmentDecorationConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, string language)
	{
		// Only the type is checked. Any string, even one that is not valid hex, gets an underline.
		return value is string hexString ? TextDecorations.Underline : TextDecorations.None;
	}
}

/// <summary>
/// Converts a reading box character into its transparent background state.
/// </summary>
public sealed partial class ReadingCharBackgroundConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object? parameter, string language)
	{
		// Recorded characters get the Leaf background. Everything else, including values that are
		// not a character view model, gets a colour with alpha 0, so nothing is painted.
		return value is ReadingBoxCharViewModel { IsRecorded: true }
			? BrandColours.Leaf
			: new global::Windows.UI.Color { A = 0, R = 0, G = 0, B = 0 };
	}
}

/// <summary>
/// Converts a reading box character into its foreground colour.
/// </summary>
public sealed partial class ReadingCharForegroundConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, string language)
    {
	    // OnGold follows dark/light mode, so recorded text stays readable on the Leaf background.
	    // Other values get Ink.
	    return value is ReadingBoxCharViewModel { IsRecorded: true }
		    ? BrandColours.OnGold
		    : BrandColours.Ink;
    }
}

/// <summary>
/// Converts a reading box character into its selection highlight brush.
/// </summary>
public sealed partial class ReadingCharSelectionBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, string language)
    {
	    // The light variants keep the highlight behind the foreground low in contrast.
	    // Non-recorded or unrelated values get LeafLight.
	    return new Microsoft.UI.Xaml.Media.SolidColorBrush(value is ReadingBoxCharViewModel { IsRecorded: true }
		    ? BrandColours.GoldLight
		    : BrandColours.LeafLight);
    }
}

public sealed partial class CharAlignmentDisplayConverter : IValueConverter
{
}

public sealed partial class BoolToVisibilityConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, string language)
	{
		// Only a boxed true is Visible. Null and non-bool values collapse. A "True" parameter inverts.
		var visible = value is bool b && b;
		if (string.Equals(parameter?.ToString(), "True", StringComparison.OrdinalIgnoreCase))
			visible = !visible;
		return visible
			? Microsoft.UI.Xaml.Visibility.Visible
			: Microsoft.UI.Xaml.Visibility.Collapsed;
	}
}

public sealed partial class InverseBoolToVisibilityConverter : IValueConverter
{
}
