// Stands in for Uno.Extensions.Navigation.UI's Navigation.Request attached property.
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace Uno.Extensions.Navigation.UI;

public static class Navigation
{
    /// <summary>The route a button navigates to when clicked ("-" goes back).</summary>
    public static readonly DependencyProperty RequestProperty = DependencyProperty.RegisterAttached(
        "Request", typeof(string), typeof(Navigation), new PropertyMetadata(null, OnRequestChanged));

    public static string? GetRequest(DependencyObject element) => (string?)element.GetValue(RequestProperty);

    public static void SetRequest(DependencyObject element, string? value) => element.SetValue(RequestProperty, value);

    private static void OnRequestChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        // Only buttons react here; Uno.Extensions also handles other controls, such as
        // NavigationView items and list selections.
        if (element is not ButtonBase button)
            return;
        button.Click -= OnClick;
        if (e.NewValue is string)
            button.Click += OnClick;
    }

    private static void OnClick(object sender, RoutedEventArgs e)
    {
        var button = (ButtonBase)sender;
        if (GetRequest(button) is { } route)
            _ = button.Navigator()?.NavigateRouteAsync(button, route);
    }
}
