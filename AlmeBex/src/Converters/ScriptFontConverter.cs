/*
 * Maps a script index to a font family for bindings, and gives the first ScriptFamily entry for
 * any value that is not an int.
 */
using System;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Data;

namespace AlmeBex.Converters;

public sealed partial class ScriptFontConverter : IValueConverter
{
	/// <summary>
	/// Converts a script index into its font family.
	/// </summary>
	public object Convert(object value, Type targetType, object? parameter, string language)
	{
		// Each int builds a new FontFamily from its ScriptFont name.
		return value is int i
			? new FontFamily(FontResources.ScriptFont(i)!)
			: FontResources.ScriptFamily[0];
	}

	public object ConvertBack(object value, Type targetType, object? parameter, string language) =>
		throw new NotSupportedException();
}
