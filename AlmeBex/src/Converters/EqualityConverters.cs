using System.Collections;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace AlmeBex.Converters;

/// <summary>Visible when the value, as text, equals the parameter, e.g. a mode "Dictation" with parameter "Dictation".</summary>
public sealed class EqualToVisibilityConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, string language) =>
		Equals(value?.ToString(), parameter?.ToString()) ? Visibility.Visible : Visibility.Collapsed;

	public object ConvertBack(object value, Type targetType, object parameter, string language) =>
		throw new NotSupportedException();
}

/// <summary>The opposite of <see cref="EqualToVisibilityConverter"/>.</summary>
public sealed class NotEqualToVisibilityConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, string language) =>
		Equals(value?.ToString(), parameter?.ToString()) ? Visibility.Collapsed : Visibility.Visible;

	public object ConvertBack(object value, Type targetType, object parameter, string language) =>
		throw new NotSupportedException();
}

/// <summary>Visible for a collection that holds at least one item; null and empty collapse.</summary>
public sealed class NotEmptyCollectionToVisibilityConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, string language) =>
		value is IEnumerable items && items.GetEnumerator().MoveNext() ? Visibility.Visible : Visibility.Collapsed;

	public object ConvertBack(object value, Type targetType, object parameter, string language) =>
		throw new NotSupportedException();
}
