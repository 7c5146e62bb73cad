/*
 * Turns hex colour strings into solid brushes for bindings. Convert takes the alpha path only when
 * the binding parameter is a boxed true, the plain path for other strings, and the Stone brand
 * colour for anything else.
 */
using System;
using System.Text.RegularExpressions;
using Microsoft.UI;
using Microsoft.UI.Text;
using AlmeBex.Core.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using AlmeBex.Core;
using Windows.UI;

namespace AlmeBex.Converters;

public sealed partial class HexToBrushConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object? parameter, string language)
	{
		return value switch
		{
			string hexString when parameter switch
		{
			bool alpha => alpha,
			_ => false,
		} => ConvertHexAlphaToBrush(hexString),
			string hexString => ConvertHexToBrush(hexString),
			_ => ConvertHexToBrush(BrandColours.Stone.ToHex()),
		};
	}
	public static SolidColorBrush ConvertHexAlphaToBrush(string hexAlpha)
	{
		// Unanchored, so six hex digits anywhere in the text match, and two more right after them
		// fill the alpha group.
		Match hex = Regex.Match(hexAlpha, @"[0-9a-fA-F]{6}(?<alpha>[0-9a-fA-F]{2})?");

		if (!hex.Success)
		{
			return new SolidColorBrush(Colors.Black);
		}

		// Group 1 is the alpha group: "FF880080" gives 128, and "FF8800" gives 255.
		Int32 alpha = hex.Groups[1].Success
			? Int32.Parse(hex.Groups[1].Value, System.Globalization.NumberStyles.HexNumber)
			: 255;

		return new SolidColorBrush(hexAlpha.ToColor(alpha));
	}
	public static SolidColorBrush ConvertHexToBrush(string hexString)
	{
		return hexString switch
		{
			_ when Regex.IsMatch(hexString, @"[0-9a-fA-F]{6}", RegexOptions.Compiled | RegexOptions.IgnoreCase) => new SolidColorBrush(hexString.ToColor()),
			_ => new SolidColorBrush(BrandColours.Stone),
		};
	}
}
