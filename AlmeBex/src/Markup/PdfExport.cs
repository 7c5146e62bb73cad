using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace AlmeBex.Markup;

/// <summary>
/// Attached "Markup Extension" properties for the XAML-to-PDF export, applied per
/// element. XAML element IDs are NOT runtime identifiers in Uno (name resolution is compile-time), so these
/// attached properties are the supported way to mark chrome that must not be rendered into the PDF.
///
/// Mark the live reading-toolbar / reading-panel containers <c>pdf:PdfExport.Hide="True"</c>: the export strips
/// them from the render and relayouts, then restores them, so the (interactive) XAML UI is unchanged. Pure UI
/// chrome that is never content (a search box, a filter toggle, a close button) is fine to mark too, since the
/// text never escapes the tree. Apply to wrapper Borders/Panels, not inline content carrying selectable text.
///
/// Hide (chrome removal):
///   * <c>Hide="True"</c> on an ancestor removes that element AND its entire subtree from the export. This is the
///     UI-element equivalent of HTML per-element id selectors (e.g. <c>#floatingToolbar</c>).
///
/// Keep / KeepTogether / SplitOk (pagination control):
///   * <c>Keep="True"</c> on an element keeps it whole on one page: if it would be split across a page boundary
///     it is pushed wholly onto the next page (when that fits on one page). Use for a single block that must not
///     straddle a break, e.g. a heading.
///   * <c>KeepTogether="True"</c> on a container keeps it and all its descendants together as one unit; equivalent
///     to applying <c>Keep="True"</c> to every element inside it (how a flashcard's heading + top + answer panels
///     are kept as one block). A container with <c>Hide="True"</c> is removed outright, so <c>KeepTogether</c> on
///     it has no effect; put the flag on its content.
///   * <c>SplitOk="True"</c> exempts a subtree from the weak visual-boundary heuristic (which otherwise keeps
///     children together by default) and permits splitting, mirroring the tags' opt-out. It can never override a
///     hard keep and never resolves an above-one-page conflict.
///
/// Sizing (at paper width):
///   * <c>FullWidth="True"</c> stretches that element to the render width (the image-wrapper behaviour)
///     instead of capping it to a maximum.
///   * <c>HighResolution="True"</c> renders that element details at sheet scale, so small-but-sharp details stay
///     legible at paper width; the render is oversampled (and auto-downscaled) to stay drawable.
///   * <c>PrintAtSheetScale="True"</c> sizes that element as it would print on the sheet, e.g. a chart rendered
///     print-size at its about-two-thirds width so its glyphs do not overflow at full-page scale.
///   * <c>PrintMaxWidth="360"</c> sets the maximum on-paper width directly in device-independent pixels (overrides
///     <c>PrintAtSheetScale</c>).
/// </summary>
public static partial class PdfExport
{
    /// <summary>
    /// False by default, so every element is exported unless marked. Marking an ancestor drops that
    /// element and its whole subtree.
    /// </summary>
    public static readonly DependencyProperty HideProperty =
        DependencyProperty.RegisterAttached("Hide", typeof(bool), typeof(PdfExport), new PropertyMetadata(false));

    /// <summary>
    /// A marked block is pushed to the next page only when it fits on one page.
    /// </summary>
    public static readonly DependencyProperty KeepProperty =
        DependencyProperty.RegisterAttached("Keep", typeof(bool), typeof(PdfExport), new PropertyMetadata(false));

    /// <summary>
    /// Acts as Keep on every descendant. It has no effect under a Hide, because that subtree is
    /// removed outright.
    /// </summary>
    public static readonly DependencyProperty KeepTogetherProperty =
        DependencyProperty.RegisterAttached("KeepTogether", typeof(bool), typeof(PdfExport), new PropertyMetadata(false));

    /// <summary>
    /// Lifts only the weak visual-boundary grouping. A hard Keep still wins, and an above-one-page
    /// conflict is not resolved.
    /// </summary>
    public static readonly DependencyProperty SplitOkProperty =
        DependencyProperty.RegisterAttached("SplitOk", typeof(bool), typeof(PdfExport), new PropertyMetadata(false));

    /// <summary>
    /// Stretches the element to the render width instead of capping it at a maximum.
    /// </summary>
    public static readonly DependencyProperty FullWidthProperty =
        DependencyProperty.RegisterAttached("FullWidth", typeof(bool), typeof(PdfExport), new PropertyMetadata(false));

    /// <summary>
    /// Renders at sheet scale, oversampled and then downscaled, so small details stay legible at
    /// paper width.
    /// </summary>
    public static readonly DependencyProperty HighResolutionProperty =
        DependencyProperty.RegisterAttached("HighResolution", typeof(bool), typeof(PdfExport), new PropertyMetadata(false));

    public static readonly DependencyProperty PrintAtSheetScaleProperty =
        DependencyProperty.RegisterAttached("PrintAtSheetScale", typeof(bool), typeof(PdfExport), new PropertyMetadata(false));

    /// <summary>
    /// The default must be the double literal 0d, because the metadata default has to match the
    /// registered double type. The value is in device-independent pixels, e.g. 360. When set, it
    /// overrides PrintAtSheetScale.
    /// </summary>
    public static readonly DependencyProperty PrintMaxWidthProperty =
        DependencyProperty.RegisterAttached("PrintMaxWidth", typeof(double), typeof(PdfExport), new PropertyMetadata(0d));

    /// <summary>
    /// The XAML attribute form pdf:PdfExport.Hide="True" resolves to these static setters.
    /// </summary>
    public static void SetHide(DependencyObject obj, bool value) => obj.SetValue(HideProperty, value);
    public static void SetKeep(DependencyObject obj, bool value) => obj.SetValue(KeepProperty, value);
    public static void SetKeepTogether(DependencyObject obj, bool value) => obj.SetValue(KeepTogetherProperty, value);
    public static void SetSplitOk(DependencyObject obj, bool value) => obj.SetValue(SplitOkProperty, value);
    public static void SetFullWidth(DependencyObject obj, bool value) => obj.SetValue(FullWidthProperty, value);
    public static void SetHighResolution(DependencyObject obj, bool value) => obj.SetValue(HighResolutionProperty, value);
    public static void SetPrintAtSheetScale(DependencyObject obj, bool value) => obj.SetValue(PrintAtSheetScaleProperty, value);
    public static void SetPrintMaxWidth(DependencyObject obj, double value) => obj.SetValue(PrintMaxWidthProperty, value);

    private sealed partial class ChromeScope : IDisposable
    {
        /// <summary>
        /// Elements stripped from the render for the export. They are restored afterwards so the
        /// live interactive UI is unchanged.
        /// </summary>
        private readonly List<UIElement> _hidden;
        private bool _restored;

        /// <summary>
        /// Keeps the caller's list without copying it, so later changes to that list change what
        /// this scope holds.
        /// </summary>
        public ChromeScope(List<UIElement> hidden) => _hidden = hidden;

        /// <summary>Shows the stripped elements again; a second call does nothing.</summary>
        public void Dispose()
        {
            if (_restored)
                return;
            _restored = true;
            foreach (var element in _hidden)
                element.Visibility = Visibility.Visible;
        }
    }
}
