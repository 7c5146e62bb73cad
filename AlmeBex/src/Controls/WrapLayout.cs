using Microsoft.UI.Xaml.Controls;

namespace AlmeBex.Controls;

// A flow layout that wraps child cards across rows.
public sealed class WrapLayout : NonVirtualizingLayout
{
    public double MinItemWidth { get; set; }

    public double HorizontalSpacing { get; set; }

    public double VerticalSpacing { get; set; }

    public bool FillLines { get; set; }

    /// <summary>
    /// Only a positive MinItemWidth counts; zero or negative means no fixed width.
    /// </summary>
    private bool HasFixedWidth => MinItemWidth > 0;
}
