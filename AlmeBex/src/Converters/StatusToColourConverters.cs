using System;
using System.Collections.Concurrent;

using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;

using Windows.Graphics.Display;
using Windows.UI;

using AlmeBex.Core.Models;

using SkiaSharp.Views.Windows;
using SkiaSharp;

namespace AlmeBex.Converters;

/// <summary>
/// The six brand scheme slots, kept as discrete named fields so the dark and light
/// derivations in <see cref="BrandColours"/> cannot transpose Ink and Stone the way a
/// positional color array could.
/// </summary>
internal sealed record SchemeColours(Color Leaf, Color Gold, Color Coral, Color Water, Color Stone, Color Ink);

/// <summary>
/// The AlmeBex brand scheme. Dark mode and the default use the dark palette; light
/// mode uses the light palette. The colours are resolved when read, not held as static
/// fields, so a live switch between dark and light repaints every colour-bound brush.
/// </summary>
internal static class BrandColours
{
	private static SchemeColours? _schemeOverride;
	private static bool _forceLightPalette;

	/// <summary>
	/// Pins the palette resolution to a specific scheme, or back to <c>null</c> for the
	/// normal dark/light derivation — called as a colour scheme is applied.
	/// </summary>
	internal static SchemeColours? SchemeOverride
	{
		set => _schemeOverride = value;
	}

	/// <summary>
	/// Forces the light palette regardless of the active colour mode — called once
	/// startup detection knows the OS is in light mode. The Unpackaged startup override
	/// (which forces a dark scheme by design) would otherwise pin the palette dark.
	/// </summary>
	internal static bool ForceLightPalette
	{
		set => _forceLightPalette = value;
	}

	/// <summary>
	/// ForceLightPalette always wins. With an override, the scheme counts as dark only if every
	/// Leaf channel is ≤128 or ≥250. For example, Leaf (40, 200, 90) fails on G = 200 and counts as
	/// light. Without an override, any theme but Light counts as dark.
	/// </summary>
	private static bool IsDark => !_forceLightPalette
		&& (_schemeOverride is { } scheme
			? scheme.Leaf is { R: <= 128 or >= 250, G: <= 128 or >= 250, B: <= 128 or >= 250 }
			: Application.Current.RequestedTheme != ApplicationTheme.Light);

	/// <summary>
	/// An override slot replaces the derived colour outright, so IsDark only picks between the two
	/// built-in palettes when no override is set.
	/// </summary>
	public static Color Leaf => _schemeOverride?.Leaf ?? (IsDark ? Colors.Leaf : Colors.CoolMaroon);
	public static Color Gold => _schemeOverride?.Gold ?? (IsDark ? Colors.Gold : Colors.DarkRed);
	public static Color Coral => _schemeOverride?.Coral ?? (IsDark ? Colors.Coral : Colors.Purple);
	public static Color Water => _schemeOverride?.Water ?? (IsDark ? Colors.Water : Colors.DarkCyan);
	public static Color Stone => _schemeOverride?.Stone ?? (IsDark ? Colors.Stone : Colors.DimGray);
	public static Color Ink => _schemeOverride?.Ink ?? (IsDark ? Colors.Ink : Colors.Gainsboro);
	/// <summary>
	/// OnGold has no override slot, but IsDark still inspects the override's Leaf.
	/// </summary>
	public static Color OnGold => IsDark ? Colors.DarkSlateGray : Colors.White;

	// Light variants, derived by lightening the brand colours toward white. Used for
	// selection and highlight backdrops where a saturated brand colour under the
	// foreground yields poor contrast.
	public static Color LeafLight => BrandColours.Leaf.Lightened();
	public static Color GoldLight => BrandColours.Gold.Lightened();
	public static Color CoralLight => BrandColours.Coral.Lightened();
	public static Color WaterLight => BrandColours.Water.Lightened();
	public static Color StoneLight => BrandColours.Stone.Lightened();
}

/// <summary>
/// Converts status values into their foreground colours.
/// </summary>
public sealed partial class StatusBrushConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object? parameter, string language)
	{
		// A new brush is built per call. Unknown or null statuses get black.
		return value switch
		{
			Status.Pending => new SolidColorBrush(BrandColours.Stone),
			Status.PendingReview => new SolidColorBrush(BrandColours.Gold),
			Status.Active => new SolidColorBrush(BrandColours.Leaf),
			Status.Complete => new SolidColorBrush(BrandColours.Coral),
			_ => new SolidColorBrush(Colors.Black),
		};
	}
}

/// <summary>
/// Converts if either score is null to a gray brush, otherwise converts the delta of
/// the scores into a gradient colour between coral and water.
/// </summary>
public sealed partial class ScoreBrushConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, string language)
	{
		// Stone is used when the value is not an IActor or GetDelta gives no string.
		if (value is Models.IActor marker &&
			(Models.Actor.GetDelta(marker.Score, marker.Actors) is string delta))
		{
			// Order matters, because the all-uppercase test runs first. An empty delta also lands
			// there, since All is true on an empty sequence. For example, "D" gives Coral, "Dx"
			// gives Gold a quarter of the way to Coral, and "ab" gives Water halfway to Gold.
			return new SolidColorBrush(delta switch
			{
				_ when delta.All(char.IsUpper) => BrandColours.Coral,
				_ when delta.Contains('D', StringComparison.OrdinalIgnoreCase) => BrandColours.Gold.Lerp(BrandColours.Coral, delta.Count(char.IsUpper) / 4.0),
				_ => BrandColours.Water.Lerp(BrandColours.Gold, delta.Count(char.IsLower) / 4.0),
			});
		}

		return new SolidColorBrush(BrandColours.Stone);
	}
}
