using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Windows.Foundation;

namespace AlmeBex.Services;

/// <summary>
/// Records the last screen rect the user pressed, so a share context menu can be
/// anchored to it when opened.
///
/// Usage: call <see cref="Attach"/> once from a Page's constructor AFTER the
/// XAML has been parsed.
///
/// Implementation note: the tracker subscribes to PointerPressed (NOT Tapped)
/// so the captured coordinates reflect the actual hit point.
/// </summary>
public static class ShareAnchorTracker {
	/// <summary>
	/// This is static, so every attached page shares one record, and a press on any page replaces
	/// it.
	/// </summary>
	private static Windows.Foundation.Rect? _lastBounds;
	private static DateTimeOffset _lastAt;

	/// <summary>Subscribes to PointerPressed on <paramref name="root"/> so every press
	/// records its rect. Subsequent presses overwrite the same record; only the most
	/// recent press is kept.</summary>
	public static void Attach(UIElement root)
		=> root.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(OnPointerPressed), handledEventsToo: true);

	private static void OnPointerPressed(object sender, PointerRoutedEventArgs e) {
		// A null target gives the point relative to the app window, not the pressed element.
		var pt = e.GetCurrentPoint(null);
		// A 1×1 rect at the hit point gives the menu a position to anchor to.
		_lastBounds = new Rect(pt.Position.X, pt.Position.Y, 1, 1);
		_lastAt = DateTimeOffset.UtcNow;
	}
}
