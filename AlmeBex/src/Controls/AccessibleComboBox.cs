using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;

namespace AlmeBex.Controls;

/// <summary>
/// A combo box with a per-item accessible name, so screen-readers announce the
/// displayed value rather than the bound object.
/// </summary>
public class AccessibleComboBox : ComboBox
{
	/// <summary>
	/// The dependency property for the accessible-name path.
	/// </summary>
	public static readonly DependencyProperty ItemAutomationNamePathProperty =
		DependencyProperty.Register(
			nameof(ItemAutomationNamePath),
			typeof(string),
			typeof(AccessibleComboBox),
			new PropertyMetadata(null));

	/// <summary>
	/// The property path used to resolve each item's accessible name.
	/// </summary>
	public string ItemAutomationNamePath
	{
		// Setter only, for XAML. The override reads the value back through GetValue.
		set => SetValue(ItemAutomationNamePathProperty, value);
	}

	/// <summary>
	/// Binds each container's accessible name to the configured path on its item.
	/// </summary>
	protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
	{
		// An unset or empty path leaves containers untouched. The binding source is the item
		// itself, so the container's DataContext does not matter.
		if (GetValue(ItemAutomationNamePathProperty) is string { Length: > 0 } path &&
			element is FrameworkElement container)
		{
			container.SetBinding(
				AutomationProperties.NameProperty,
				new Binding { Source = item, Path = new PropertyPath(path) });
		}

		base.PrepareContainerForItemOverride(element, item);
	}
}
