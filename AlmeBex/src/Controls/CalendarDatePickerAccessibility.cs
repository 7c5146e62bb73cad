using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Runtime.InteropServices;

namespace AlmeBex.Controls;

/// <summary>
/// Gives the expanded calendar flyout's day and month buttons accessible names, so
/// a screen reader announces them rather than nothing. The grid rebuilds on every
/// open and month change, so the buttons are named when the flyout opens and after
/// each calendar view change.
/// </summary>
public static partial class CalendarDatePickerAccessibility
{
	private static void Apply(CalendarDatePicker picker)
	{
		// "Date" is only a fallback, so a name set in XAML or code is kept.
		if (AutomationProperties.GetName(picker) is not { Length: > 0 })
		{
			AutomationProperties.SetName(picker, "Date");
		}

		// The month view raises ViewChanged once per navigation click, but the new
		// grid is built asynchronously (DispatcherQueueTimer ~1ms after, then a
		// UniformGrid remeasure on the next dispatcher item - see CalendarView.cs),
		// so a single re-name right at the event can land before the new buttons
		// exist. Re-name a few frames out as well; on an item with no grid yet this
		// is a cheap tree scan that finds nothing to name, then stops.
		picker.Opened += (s, _) => NameCalendarButtonsSoon((CalendarDatePicker)s);
		// When the calendar is closed, the attempt returns at once.
		picker.DateChanged += (s, _) => NameCalendarButtonsSoon(s);

		// If the calendar is already open when this runs, Opened has passed, so name now.
		if (picker.IsCalendarOpen)
		{
			NameCalendarButtonsSoon(picker);
		}

		// This covers a picker whose calendar is open by the time it loads.
		picker.Loaded += (s, _) =>
		{
			if (s is CalendarDatePicker loaded && loaded.IsCalendarOpen)
			{
				NameCalendarButtonsSoon(loaded);
			}
		};
	}

	private static void NameCalendarButtonsSoon(CalendarDatePicker picker)
	{
		var queue = picker.DispatcherQueue;
		// Tries is captured by Attempt, so all retries share one budget. That is the first try
		// plus up to nine more 16 ms apart, about 144 ms in all.
		int tries = 0;

		void Attempt()
		{
			// Closing the calendar stops any pending retries.
			if (!picker.IsCalendarOpen)
			{
				return;
			}

			var root = GetExpandedContent(picker);
			// A missing flyout root is treated like finding nothing and schedules another try.
			bool anyNamed = root is not null && NameDescendantButtons(root, root);

			if (!anyNamed && ++tries < 10)
			{
				// Each retry uses a fresh one-shot timer of about one frame.
				var timer = queue.CreateTimer();
				timer.Interval = TimeSpan.FromMilliseconds(16);
				timer.IsRepeating = false;
				timer.Tick += delegate { Attempt(); };
				timer.Start();
			}
		}

		// Once for the new month view, once a frame later for the replacement grid.
		Attempt();
	}

	/// <summary>
	/// Names every day and month button in the flyout content. The level headers
	/// already carry their label as their own text, so they need no name. Returns
	/// whether any button still lacked a name - the day/month ones - so the retry
	/// loop knows the grid hasn't been rebuilt yet.
	/// </summary>
	private static bool NameDescendantButtons(DependencyObject element, DependencyObject root)
	{
		bool anyUnnamed = false;

		for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
		{
			var child = VisualTreeHelper.GetChild(element, i);

			if (child is CalendarViewDayItem day)
			{
				// Day names are built from the day number, the month name and the year. The month
				// name is formatted with the current culture because the provider is null.
				var date = day.Date;
				if (AutomationProperties.GetName(day) is not { Length: > 0 })
				{
					AutomationProperties.SetName(
						day,
						$"{date.Date.Day} {date.ToString("MMMM", null)} {date.Date.Year}");
				}
			}
			else if (child is CalendarViewBaseItem item)
			{
				// Month and year items use their displayed text (Uno keeps CalendarViewItem and its
				// content internal; the text is the item's own text block). No text becomes an empty
				// string.
				var date = FindElements<TextBlock>(item).FirstOrDefault()?.Text ?? "";
				if (AutomationProperties.GetName(item) is not { Length: > 0 })
				{
					AutomationProperties.SetName(item, date);
				}
			}
			else if (child is CalendarView calendarView)
			{
				foreach (var command in FindElements<Button>(calendarView))
				{
					if (command.Name != "HeaderButton" && AutomationProperties.GetName(command) is not { Length: > 0 })
					{
						// Every button inside the calendar view except the header gets this one
						// label unless it already has a name.
						AutomationProperties.SetName(command, "Next/Previous range");
					}
				}
			}

			// This is checked after naming, so a button named just above does not count as
			// unnamed.
			if (child is Button b && b.Name != "HeaderButton" && AutomationProperties.GetName(b) is not { Length: > 0 })
			{
				anyUnnamed = true;
			}

			// The search recurses through the whole subtree, so nested unnamed buttons are also
			// reported.
			if (NameDescendantButtons(child, root))
			{
				anyUnnamed = true;
			}
		}

		return anyUnnamed;
	}
}
