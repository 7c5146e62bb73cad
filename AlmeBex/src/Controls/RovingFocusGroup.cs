using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Uno.Extensions;
using Windows.System;
using Windows.UI.Core;

namespace AlmeBex.Controls;

/// <summary>
/// Attached behaviour that makes a panel a keyboard navigation group: when the user
/// Tabs into the group, focus jumps straight to whichever control was last focused
/// inside the group.
/// </summary>
/// <remarks>
/// Attach once when the group is created. The remembered control is kept as a weak
/// reference in a hidden attached property on the group.
/// </remarks>
public static class RovingFocusGroup
{
	/// <summary>
	/// Only a change to true does any work. It creates the group state and subscribes the focus and
	/// key handlers on the group.
	/// </summary>
	public static readonly DependencyProperty IsEnabledProperty =
		DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(RovingFocusGroup),
			new PropertyMetadata(false, OnIsEnabledChanged));

	// Internal per-group state (last focused control and the key handler), kept in a
	// hidden attached property on the group.
	private static readonly Microsoft.UI.Xaml.DependencyProperty StateProperty =
		DependencyProperty.RegisterAttached("State", typeof(object), typeof(RovingFocusGroup),
			new PropertyMetadata(null));

	public static void SetIsEnabled(DependencyObject obj, bool value) => obj.SetValue(IsEnabledProperty, value);

	private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		if (d is not global::Microsoft.UI.Xaml.FrameworkElement group)
		{
			return;
		}
		if (e.NewValue is not true)
		{
			return;
		}

		// The lambda captures the group, so OnKeyDown always receives the group as sender, even
		// when a descendant raised the event.
		var state = new GroupState(keyDown: (_, args) => OnKeyDown(group, args));
		group.SetValue(StateProperty, state);
		group.GotFocus += OnGotFocus;
		group.GettingFocus += OnGettingFocus;
		// With handledEventsToo false, a Tab that a child control has already handled never
		// reaches OnKeyDown.
		group.AddHandler(UIElement.KeyDownEvent, state.KeyDown, handledEventsToo: false);
	}

	private sealed class GroupState
	{
		public System.WeakReference<Control>? Last;
		public readonly KeyEventHandler KeyDown;

		public GroupState(KeyEventHandler keyDown)
		{
			KeyDown = keyDown;
		}
	}

	private static void OnGotFocus(object sender, RoutedEventArgs e)
	{
		var group = (FrameworkElement)sender;
		if (group.GetValue(StateProperty) is not GroupState state)
		{
			return;
		}
		// Only Control sources are remembered. Focus landing on any other element leaves the
		// previous Last in place.
		if (e.OriginalSource is Control control) state.Last = new(control);
	}

	private static void OnGettingFocus(UIElement sender, GettingFocusEventArgs args)
	{
		var group = (FrameworkElement)sender;

		// Only intervene for a keyboard (Tab) move, never pointer/programmatic focus.
		if (args.Direction != FocusNavigationDirection.Next && args.Direction != FocusNavigationDirection.Previous) return;
		if (group.GetValue(StateProperty) is not GroupState state) return;

		// First control inside the group in the direction of travel: first child on Tab
		// (Next), last child on Shift+Tab (Previous). That is the control the user would
		// otherwise land on first; substitute the remembered one instead.
		var expected = new List<Control>();
		// The list is in visual-tree order, so index 0 is the first Tab stop and ^1 is the last.
		CollectFocusable(group, expected);
		if (expected.Count == 0) return;

		// Only act when the move would enter this group from outside. If focus is already
		// moving from one child to another inside the group, let it go.
		if (args.OldFocusedElement is Control old && expected.Contains(old)) return;

		var entry = args.Direction == FocusNavigationDirection.Next ? expected[0] : expected[^1];
		if (args.NewFocusedElement != entry) return;

		// Only act when the remembered control is alive, still focusable, and still in
		// the tree under this group.
		if (state.Last is null || !state.Last.TryGetTarget(out var remembered)) return;
		if (!remembered.IsEnabled || remembered.Visibility != Visibility.Visible) return;
		if (!expected.Contains(remembered)) return;
		if (ReferenceEquals(remembered, entry)) return;

		// The result is ignored. If the redirect is refused, focus goes to the original target.
		_ = args.TrySetNewFocusedElement(remembered);
	}

	private static void OnKeyDown(object sender, KeyRoutedEventArgs e)
	{
		if (e.Key != VirtualKey.Tab) return;
		if (sender is not FrameworkElement group) return;
		if (group.GetValue(StateProperty) is not GroupState state) return;
		if (e.OriginalSource is not Control focused) return;

		// Only when Ctrl or Shift is held. Bare Tab belongs to OnGettingFocus.
		if (!InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift).HasFlag(CoreVirtualKeyStates.Down) &&
		    !InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control).HasFlag(CoreVirtualKeyStates.Down))
		{
			return;
		}

		// Only when focus is currently inside this group. Otherwise the user is elsewhere
		// in the app and has no reason to expect the group to capture Tab.
		var all = new List<Control>();
		CollectFocusable(group, all);
		if (!all.Contains(focused)) return;

		// Already on the remembered one? Let Tab leave normally.
		if (state.Last is not null && state.Last.TryGetTarget(out var last) && ReferenceEquals(last, focused)) return;

		var shift = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift).HasFlag(CoreVirtualKeyStates.Down);
		if (shift)
		{
			// Shift+Tab with no remembered control (or one that was cleared): move to the
			// previous focusable control inside the group.
			if (state.Last is null || !state.Last.TryGetTarget(out var prevCandidate) ||
				!prevCandidate.IsEnabled || prevCandidate.Visibility != Visibility.Visible || !all.Contains(prevCandidate))
			{
				var idx = all.IndexOf(focused);
				// On the first control there is nothing before it, so Tab is left unhandled and
				// moves normally.
				if (idx <= 0) return;
				var prior = all[idx - 1];
				// Handled is set before focusing so the default Tab navigation does not also move
				// focus.
				e.Handled = true;
				_ = prior.Focus(FocusState.Programmatic);
				return;
			}

			e.Handled = true;
			_ = prevCandidate.Focus(FocusState.Programmatic);
			return;
		}

		// Ctrl+Tab with no remembered control (or one that was cleared): move to the
		// next focusable control inside the group.
		if (state.Last is null || !state.Last.TryGetTarget(out var remembered) ||
			!remembered.IsEnabled || remembered.Visibility != Visibility.Visible || !all.Contains(remembered))
		{
			var idx = all.IndexOf(focused);
			// On the last control Tab is left unhandled.
			if (idx < 0 || idx >= all.Count - 1) return;
			e.Handled = true;
			_ = all[idx + 1].Focus(FocusState.Programmatic);
			return;
		}

		e.Handled = true;
		_ = remembered.Focus(FocusState.Programmatic);
	}

	/// <summary>
	/// Depth-first walk. A visible, enabled tab-stop Control is added and its children are not
	/// searched. A non-visible element prunes its whole subtree. Anything else, including disabled
	/// or non-tab-stop Controls, is descended into.
	/// </summary>
	internal static void CollectFocusable(DependencyObject parent, List<Control> into)
	{
		int count = VisualTreeHelper.GetChildrenCount(parent);
		for (int i = 0; i < count; i++)
		{
			var child = VisualTreeHelper.GetChild(parent, i);
			switch (child)
			{
				case Control { Visibility: Microsoft.UI.Xaml.Visibility.Visible } c when c.IsEnabled && c.IsTabStop:
					into.Add(c);
					break;
				case FrameworkElement fe when fe.Visibility != global::Microsoft.UI.Xaml.Visibility.Visible:
					break;
				default:
					CollectFocusable(child, into);
					break;
			}
		}
	}
}
