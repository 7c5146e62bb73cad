using Microsoft.UI.Xaml;

namespace AlmeBex.Services;

/// <summary>
/// <c>PaletteOverride</c> on any element: true while a subtree renders with the print palette
/// (dark ink on white) whatever the app theme.
/// </summary>
internal static class PaletteOverrideProperty
{
    public static readonly DependencyProperty Property = DependencyProperty.RegisterAttached(
        "PaletteOverride", typeof(bool), typeof(PaletteOverrideProperty), new PropertyMetadata(false));

    extension(FrameworkElement element)
    {
        public bool PaletteOverride
        {
            get => (bool)element.GetValue(Property);
            set => element.SetValue(Property, value);
        }
    }
}
