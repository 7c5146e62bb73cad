/*
 * Copies an attached header name onto an element's "ExpanderToggleButton" as its automation name.
 * Each change applies it at once, and the first change also subscribes to Loaded so the name is
 * copied again later, when the toggle can be found.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;

namespace AlmeBex.Controls;

/// <summary>Expander chevron's HeaderTemplate per-item AutomationProperties.Name (implicit Style only reaches the Content).</summary>
public static class ExpanderAccessibility
{
    public static readonly DependencyProperty HeaderNameProperty =
        DependencyProperty.RegisterAttached("HeaderName", typeof(string), typeof(ExpanderAccessibility), new(null, OnHeaderNameChanged));

    private static readonly DependencyProperty HookedProperty =
        DependencyProperty.RegisterAttached("Hooked", typeof(bool), typeof(ExpanderAccessibility), new(false));

    public static void SetHeaderName(DependencyObject obj, string? value) => obj.SetValue(HeaderNameProperty, value);

    private static void OnHeaderNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement expander)
            return;
        Apply(expander);
    }

    private static void Apply(FrameworkElement expander)
    {
        // An unset local Hooked value marks the first call, so each element gets exactly one
        // Loaded handler however often HeaderName changes.
        if (expander.ReadLocalValue(HookedProperty) == DependencyProperty.UnsetValue)
        {
            expander.SetValue(HookedProperty, true);
            expander.Loaded += (_, __) => Apply(expander);
        }
        // When the toggle isn't found, nothing is set; the Loaded handler retries.
        if (expander.FindName("ExpanderToggleButton") is not UIElement toggle)
            return;
        toggle.SetValue(AutomationProperties.NameProperty, expander.GetValue(HeaderNameProperty));
    }
}
