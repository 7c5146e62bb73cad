using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;

namespace AlmeBex.Converters;

/// <summary>
/// Inverts a bool in both directions, so two-way bindings can carry it back.
/// </summary>
public sealed class InverseBoolConverter : IValueConverter
{
	/// <summary>
	/// Null and non-bool values convert to true. ConvertBack uses the same rule so two-way bindings
	/// round-trip.
	/// </summary>
	public object Convert(object value, Type targetType, object parameter, string language) =>
		value is not true;

	public object ConvertBack(object value, Type targetType, object parameter, string language) =>
		value is not true;
}

/// <summary>
/// Visibility converters expecting either visible or collapsed
/// </summary>
public sealed class NullToVisibilityConverter : IValueConverter
{
	/// <summary>
	/// Visible only when the value is null. NotNullToVisibilityConverter below is its exact
	/// opposite.
	/// </summary>
	public object Convert(object value, Type targetType, object parameter, string language) =>
		value is null ? Visibility.Visible : Visibility.Collapsed;

	public object ConvertBack(object value, Type targetType, object parameter, string language) =>
		throw new NotSupportedException();
}

/// <summary>
/// Visibility converters expecting either visible or collapsed
/// </summary>
public sealed class NotNullToVisibilityConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, string language) =>
		value is not null ? Visibility.Visible : Visibility.Collapsed;

	public object ConvertBack(object value, Type targetType, object parameter, string language) =>
		throw new NotSupportedException();
}

/// <summary>
/// Returns either pause or record depending on the state of the recording
/// </summary>
public sealed class RecordingButtonTextConverter : IValueConverter
{
	/// <summary>
	/// Both strings are icon-font glyphs. A boxed true selects the first. False, null or any other
	/// value selects the second.
	/// </summary>
	public object Convert(object value, Type targetType, object parameter, string language) =>
		value is true ? "\uF8AE" : "\uF5B7";
	public object ConvertBack(object value, Type targetType, object parameter, string language) =>
		throw new NotSupportedException();
}

/// <summary>
/// Returns either pause or play depending on the state of the media
/// </summary>
public sealed class PlayPauseSymbolConverter : IValueConverter
{
	/// <summary>
	/// Only a boxed true shows Pause. Null and non-bool values show Play.
	/// </summary>
	public object Convert(object value, Type targetType, object parameter, string language) =>
		value is true ? Symbol.Pause : Symbol.Play;
	public object ConvertBack(object value, Type targetType, object parameter, string language) =>
		throw new NotSupportedException();
}

/// <summary>
/// Returns a viewport as a fraction of the available space within a range
/// </summary>
public sealed class ViewportFractionConverter : IValueConverter
{
	/// <summary>
	/// Both bounds stay 0 until set from XAML. They have no getters, so they can only be
	/// configured, not read back.
	/// </summary>
	private Double _fraction;
	private Double _minimum;

	/// <summary>
	/// Sets the fraction.
	/// </summary>
	public Double Fraction
	{
		set => _fraction = value;
	}

	/// <summary>
	/// Sets the minimum value.
	/// </summary>
	public Double Minimum
	{
		set => _minimum = value;
	}

	/// <summary>
	/// Converts a double to double, by way of the fraction size between the minimum and
	/// maximum - ensuring that the returned value can always be displayed against the
	/// maximum.
	/// </summary>
	public object Convert(object value, Type targetType, Object parameter, string language)
	{
		// This is a linear map where d = 1 gives Fraction and d = 0 gives Minimum. For example,
		// Fraction 0.8, Minimum 0.2 and d 0.5 give 0.8 − 0.5 × 0.6 = 0.5. Only a boxed double is
		// mapped. Anything else returns null.
		return value switch
		{
			Double d =>
				(_fraction - (1 - d) * (_fraction - _minimum)),
			_ => null,
		};
	}

	public object ConvertBack(object value, Type targetType, object parameter, string language) =>
		throw new NotSupportedException();
}

/// <summary>
/// Returns a font size in pixels from a base height in points
/// </summary>
public sealed class WordFontSizeConverter : IValueConverter
{
	/// <summary>
	/// Only a boxed float is taken as the base height. A double or int gets the default size.
	/// </summary>
	public object Convert(object value, Type targetType, object parameter, string language) =>
		value switch
		{
			float f => DefaultFontSize.FontSize(f),
			_ => DefaultFontSize.FontSize(),
		};
	public object ConvertBack(object value, Type targetType, object parameter, string language) =>
		throw new NotSupportedException();
}

/// <summary>
/// Returns the render width for a crop selection tile, clamped to the configured range
/// </summary>
public sealed class CropTileWidthConverter : IValueConverter
{
	private Double _minimum;
	private Double _maximum;

	/// <summary>
	/// Sets the minimum value.
	/// </summary>
	public Double Minimum
	{
		set => _minimum = value;
	}

	/// <summary>
	/// Sets the maximum value.
	/// </summary>
	public Double Maximum
	{
		set => _maximum = value;
	}

	/// <summary>
	/// Clamps a natural tile width between the minimum and maximum values.
	/// </summary>
	public object Convert(object value, Type targetType, object parameter, string language) =>
		value switch
		{
			Double d => Math.Min(Math.Max(d, _minimum), _maximum),
			_ => _minimum,
		};

	public object ConvertBack(object value, Type targetType, object parameter, string language) =>
		throw new NotSupportedException();
}

public sealed partial class WaveformBarHeightConverter : IValueConverter
{
	private Double _trackHeight;
	private Double _minimum;

	/// <summary>
	/// Sets the track height.
	/// </summary>
	public Double TrackHeight
	{
		set => _trackHeight = value;
	}

	/// <summary>
	/// Sets the minimum value.
	/// </summary>
	public Double Minimum
	{
		set => _minimum = value;
	}

	/// <summary>
	/// Scales a level of 0 to 1 to the track height, never below the minimum.
	/// </summary>
	public object Convert(object value, Type targetType, object parameter, string language) =>
		value switch
		{
			Double d => Math.Max(_minimum, Math.Clamp(d, 0, 1) * _trackHeight),
			float f => Math.Max(_minimum, Math.Clamp(f, 0, 1) * _trackHeight),
			_ => _minimum,
		};

	public object ConvertBack(object value, Type targetType, object parameter, string language) =>
		throw new NotSupportedException();
}

public sealed partial class CutBarOpacityConverter : IValueConverter
{
	private Double _cutOpacity;
	private Double _keepOpacity;

	/// <summary>
	/// Sets the cut opacity.
	/// </summary>
	public Double CutOpacity
	{
		set => _cutOpacity = value;
	}

	/// <summary>
	/// Sets the keep opacity.
	/// </summary>
	public Double KeepOpacity
	{
		set => _keepOpacity = value;
	}

	/// <summary>
	/// A boxed true (the bar is cut) gives the cut opacity, anything else the keep opacity.
	/// </summary>
	public object Convert(object value, Type targetType, object parameter, string language) =>
		value is true ? _cutOpacity : _keepOpacity;

	public object ConvertBack(object value, Type targetType, object parameter, string language) =>
		throw new NotSupportedException();
}

public sealed partial class TrimBarOpacityConverter : IValueConverter
{
	private Double _selectedOpacity;
	private Double _unselectedOpacity;

	/// <summary>
	/// Sets the selected opacity.
	/// </summary>
	public Double SelectedOpacity
	{
		set => _selectedOpacity = value;
	}

	/// <summary>
	/// Sets the unselected opacity.
	/// </summary>
	public Double UnselectedOpacity
	{
		set => _unselectedOpacity = value;
	}

	/// <summary>
	/// A boxed true (the bar is inside the trim selection) gives the selected opacity.
	/// </summary>
	public object Convert(object value, Type targetType, object parameter, string language) =>
		value is true ? _selectedOpacity : _unselectedOpacity;

	public object ConvertBack(object value, Type targetType, object parameter, string language) =>
		throw new NotSupportedException();
}
