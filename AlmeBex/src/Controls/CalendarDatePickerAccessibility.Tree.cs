using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace AlmeBex.Controls;

public static partial class CalendarDatePickerAccessibility
{
	/// <summary>The open calendar flyout's content: the child of the open popup on the picker's window that holds a
	/// calendar view; null while none is open.</summary>
	private static DependencyObject? GetExpandedContent(CalendarDatePicker picker) =>
		picker.XamlRoot is { } root
			? VisualTreeHelper.GetOpenPopupsForXamlRoot(root)
				.Select(popup => popup.Child)
				.FirstOrDefault(child => child is not null && FindElements<CalendarView>(child).Any())
			: null;

	/// <summary>Every descendant of <paramref name="root"/> of type <typeparamref name="T"/>, depth first.</summary>
	private static IEnumerable<T> FindElements<T>(DependencyObject root) where T : DependencyObject
	{
		for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
		{
			var child = VisualTreeHelper.GetChild(root, i);
			if (child is T match)
			{
				yield return match;
			}

			foreach (var descendant in FindElements<T>(child))
			{
				yield return descendant;
			}
		}
	}
}
