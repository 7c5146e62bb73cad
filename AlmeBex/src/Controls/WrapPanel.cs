/*
 * Flows children along a main axis, with a gap between items, and starts a new line when the next
 * child would pass the panel's limit or the previous child marks a line break. Measure and arrange
 * share Place, so the size reported in measure matches the positions used in arrange. Changing any
 * spacing or the orientation triggers a new measure.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace AlmeBex.Controls;

// Lays out children left->right, wrapping at the panel width
// (Orientation="Horizontal") or top->bottom, wrapping at the panel height
// (Orientation="Vertical").
public class WrapPanel : Panel
{
    public static readonly DependencyProperty OrientationProperty =
        DependencyProperty.Register(nameof(Orientation), typeof(Orientation),
            typeof(WrapPanel),
            new PropertyMetadata(Orientation.Horizontal, OnLayoutPropertyChanged));

    public static readonly DependencyProperty HorizontalSpacingProperty =
        DependencyProperty.Register(nameof(HorizontalSpacing), typeof(double),
            typeof(WrapPanel),
            new PropertyMetadata(0.0, OnLayoutPropertyChanged));

    public static readonly DependencyProperty VerticalSpacingProperty =
        DependencyProperty.Register(nameof(VerticalSpacing), typeof(double),
            typeof(WrapPanel),
            new PropertyMetadata(0.0, OnLayoutPropertyChanged));

    public Orientation Orientation
    {
        get => (Orientation)GetValue(OrientationProperty);
        set => SetValue(OrientationProperty, value);
    }

    public double HorizontalSpacing
    {
        get => (double)GetValue(HorizontalSpacingProperty);
        set => SetValue(HorizontalSpacingProperty, value);
    }

    public double VerticalSpacing
    {
        get => (double)GetValue(VerticalSpacingProperty);
        set => SetValue(VerticalSpacingProperty, value);
    }

    private static void OnLayoutPropertyChanged(
        DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((WrapPanel)d).InvalidateMeasure();

    public WrapPanel()
    {
    }

    protected override Windows.Foundation.Size MeasureOverride(Windows.Foundation.Size availableSize)
    {
        // Each child is offered the whole available size, so its DesiredSize is ready for Place.
        // When the main-axis limit is infinite, nothing wraps except at line breaks.
        foreach (var child in Children) child.Measure(availableSize);
        return Place(availableSize, arrange: false);
    }

    protected override Windows.Foundation.Size ArrangeOverride(Windows.Foundation.Size finalSize) => Place(finalSize, arrange: true);

    /// <summary>Runs the children along the main axis, starting a new line where the next one would overflow or
    /// the one before ends its line.</summary>
    private Windows.Foundation.Size Place(Windows.Foundation.Size size, bool arrange)
    {
        var horizontal = Orientation == Orientation.Horizontal;
        var limit = horizontal ? size.Width : size.Height;
        var gap = horizontal ? HorizontalSpacing : VerticalSpacing;
        var lineGap = horizontal ? VerticalSpacing : HorizontalSpacing;
        // u is the offset along the current line and v is the offset of that line. line is the
        // thickest child on the line so far, and extent is the longest line.
        double u = 0, v = 0, line = 0, extent = 0;
        var breakLine = false;
        foreach (var child in Children)
        {
            var (cu, cv) = horizontal ? (child.DesiredSize.Width, child.DesiredSize.Height) : (child.DesiredSize.Height, child.DesiredSize.Width);
            // The u > 0 check keeps a child that is wider than the limit on the empty line it
            // starts, rather than leaving an empty line. Limit 100, gap 10, children 40 wide: the
            // first two sit at 0 and 50, and the third (100 + 40 > 100) wraps.
            if (u > 0 && (breakLine || u + cu > limit))
            {
                v += line + lineGap;
                u = line = 0;
            }
            if (arrange)
                child.Arrange(horizontal ? new Windows.Foundation.Rect(u, v, cu, cv) : new Windows.Foundation.Rect(v, u, cv, cu));
            u += cu + gap;
            line = Math.Max(line, cv);
            // Subtracting the gap keeps the trailing gap out of the size. In the example above the
            // extent is 90, not 100.
            extent = Math.Max(extent, u - gap);
            // An item that ends its line (IWrapLineBreak, e.g. a page text's line break) sends the next one to a new line.
            breakLine = child is FrameworkElement { DataContext: IWrapLineBreak { IsWrapLineBreak: true } };
        }
        // The line gap is added only between lines, so the total height is the last line's offset
        // plus its thickest child.
        var total = v + line;
        return horizontal ? new Windows.Foundation.Size(extent, total) : new Windows.Foundation.Size(total, extent);
    }
}
