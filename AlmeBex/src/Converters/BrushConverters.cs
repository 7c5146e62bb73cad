using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace AlmeBex.Converters;

/// <summary>
/// Tutor bubbles (a boxed true) take the card brush, the child's own the accent brush.
/// </summary>
public sealed partial class WorksheetBubbleBrushConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, string language) =>
		Application.Current.Resources[value is true ? "CardBackgroundFillColorDefaultBrush" : "AccentFillColorDefaultBrush"];

	public object ConvertBack(object value, Type targetType, object parameter, string language) =>
		throw new NotSupportedException();
}

/// <summary>
/// Tutor bubbles (a boxed true) sit on the left, the child's own on the right.
/// </summary>
public sealed partial class WorksheetBubbleAlignmentConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, string language) =>
		value is true ? HorizontalAlignment.Left : HorizontalAlignment.Right;

	public object ConvertBack(object value, Type targetType, object parameter, string language) =>
		throw new NotSupportedException();
}
