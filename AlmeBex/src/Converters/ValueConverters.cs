using System;
using Microsoft.UI;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using SkiaSharp;
using SkiaSharp.Views.Windows;
using AlmeBex.Core.Models;

namespace AlmeBex.Converters;

/// <summary>
/// Returns the recording border colour for the current word when it is playing, or
/// transparent otherwise.
/// </summary>
public sealed class WordPlayingBorderConverter : IValueConverter
{
	/// <summary>
	/// A border needs both IsPlaying and a non-null recording colour. A missing recording, colour
	/// or view model gives transparent.
	/// </summary>
	public object Convert(object value, Type targetType, object parameter, string language) =>
		value is WordViewModel { IsPlaying: true, Recording: { Colour: { } colour } }
			? new SolidColorBrush(colour.ToColor())
			: new SolidColorBrush(Colors.Transparent);

	public object ConvertBack(object value, Type targetType, object parameter, string language) =>
		throw new NotSupportedException();
}

/// <summary>
/// Returns the recording box border colour for the given word, or the standard transparent
/// colour if there is no recording.
/// </summary>
public sealed class RecordingBoxBorderConverter : IValueConverter
{
	/// <summary>
	/// Unlike the playing border, IsPlaying is ignored. Any word whose recording has a colour is
	/// outlined.
	/// </summary>
	public object Convert(object value, Type targetType, object parameter, string language) =>
		value is WordViewModel { Recording: { Colour: { } colour } }
			? new SolidColorBrush(colour.ToColor())
			: new SolidColorBrush(Colors.Transparent);

	public object ConvertBack(object value, Type targetType, object parameter, string language) =>
		throw new NotSupportedException();
}

public sealed partial class DisplayImageSourceConverter : IValueConverter
{
}

public sealed partial class SnugLineBoxMarginConverter : IValueConverter
{
}

public sealed partial class TypographicLineBoxMarginConverter : IValueConverter
{
}
