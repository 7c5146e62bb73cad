using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace AlmeBex.Controls;

/// <summary>Stable AutomationProperties.Name for InfoBar buttons so assistive tech announces "&lt;bar&gt;, &lt;button&gt;".</summary>
public static partial class InfoBarAccessibility
{
    public static readonly DependencyProperty NamesTextProperty =
        DependencyProperty.RegisterAttached("NamesText", typeof(bool), typeof(InfoBarAccessibility), new(false, OnNamesTextChanged));

    private static readonly DependencyProperty HookedProperty =
        DependencyProperty.RegisterAttached("Hooked", typeof(bool), typeof(InfoBarAccessibility), new(false));

    /// <param name="value">True to prefix each button Name with the bar's Name</param>
    public static void SetNamesText(DependencyObject obj, bool value) => obj.SetValue(NamesTextProperty, value);

    private static void OnNamesTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Throws if attached to anything other than an InfoBar.
        var bar = (InfoBar)d;
        // Setting false does not clear names already stamped on the buttons.
        if (!(bool)e.NewValue)
            return;
        Apply(bar);
    }

    private static void Apply(InfoBar bar)
    {
        static void RestampActions(InfoBar bar)
        {
            var barName = (string?)bar.GetValue(AutomationProperties.NameProperty);
            foreach (var obj in AllButtons(bar))
            {
                var button = (Button)obj;
                // A button with no Name of its own takes the bar's Name alone.
                button.SetValue(AutomationProperties.NameProperty, Name(button) is { } n ? barName + ", " + n : barName);
            }
        }

        // Hook only once, so later NamesText changes do not add more Loaded handlers or callbacks.
        if (bar.ReadLocalValue(HookedProperty) == DependencyProperty.UnsetValue)
        {
            bar.SetValue(HookedProperty, true);
            bar.Loaded += (_, __) => RestampActions(bar);
            // A replaced ActionButton needs its Name stamped again.
            _ = bar.RegisterPropertyChangedCallback(InfoBar.ActionButtonProperty, (_, __) => RestampActions(bar));
        }
        RestampActions(bar);
    }

    /// <summary>The Buttons in the bar's tree: its action button and the close button.</summary>
    private static IEnumerable<object> AllButtons(DependencyObject element)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
        {
            var child = VisualTreeHelper.GetChild(element, i);
            if (child is Button)
                yield return child;
            foreach (var nested in AllButtons(child))
                yield return nested;
        }
    }

    /// <summary>The button's own label (its text content), or null when it shows none.</summary>
    private static string? Name(Button button) => button.Content as string is { Length: > 0 } text ? text : null;
}
