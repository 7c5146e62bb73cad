using System;
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace AlmeBex.Converters;

/// <summary>
/// Maps a narration speed (1 = normal) to a slider step of a quarter speed each, and back.
/// As a thumb tooltip (target type string) it shows the step as its speed, e.g. 1 gives "1.25×".
/// </summary>
public sealed class NormalizedNarratoSpeedConverter : IValueConverter
{
	private const double Step = 0.25;

	public object Convert(object value, Type targetType, object parameter, string language)
	{
		var number = value is IConvertible c ? c.ToDouble(CultureInfo.InvariantCulture) : 0;
		return targetType == typeof(string)
			? (1 + number * Step).ToString("0.##", CultureInfo.CurrentCulture) + "×"
			: (number - 1) / Step;
	}

	public object ConvertBack(object value, Type targetType, object parameter, string language) =>
		1 + (value is IConvertible c ? c.ToDouble(CultureInfo.InvariantCulture) : 0) * Step;
}

/// <summary>Shows a slider value in seconds, e.g. 3 gives "3 s".</summary>
public sealed class NarratorSecondsConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, string language) =>
		string.Format(CultureInfo.CurrentCulture, "{0:0} s", value);

	public object ConvertBack(object value, Type targetType, object parameter, string language) =>
		throw new NotSupportedException();
}

/// <summary>Visible while the count (a number, a collection's size, or a value whose text is a number) is above
/// the parameter (0 when none is given).</summary>
public sealed class RepetitionsToVisibilityConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, string language)
	{
		var count = value switch
		{
			IConvertible c => c.ToInt32(CultureInfo.InvariantCulture),
			System.Collections.ICollection items => items.Count,
			_ => int.TryParse(value?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0,
		};
		var threshold = int.TryParse(parameter?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var p) ? p : 0;
		return count > threshold ? Visibility.Visible : Visibility.Collapsed;
	}

	public object ConvertBack(object value, Type targetType, object parameter, string language) =>
		throw new NotSupportedException();
}

/// <summary>Names where a mark came from: the photo of the written sheet, or the spoken answer.</summary>
public sealed class BooleanToPhotoTooltipConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, string language) =>
		value is true ? "Marked from the photo of the written sheet" : "Marked from the spoken answer";

	public object ConvertBack(object value, Type targetType, object parameter, string language) =>
		throw new NotSupportedException();
}

/// <summary>Visible becomes Collapsed and anything else Visible.</summary>
public sealed class InvertedVisibilityConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, string language) =>
		value is Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;

	public object ConvertBack(object value, Type targetType, object parameter, string language) =>
		value is Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
}
