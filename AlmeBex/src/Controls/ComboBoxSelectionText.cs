using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace AlmeBex.Controls;

/// <summary>
/// Lets a <see cref="TextBlock"/> in a <see cref="ComboBox"/> item template show different
/// text in the closed selection box and in the open dropdown list.
/// </summary>
/// <remarks>
/// Inside a <see cref="ComboBoxItem"/> the <c>Full</c> text is shown; in the closed selection
/// box the <c>Closed</c> text is. The same template is instantiated in both places, so the
/// choice is made again each time the <see cref="TextBlock"/> is loaded.
/// </remarks>
public static class ComboBoxSelectionText
{
    /// <summary>
    /// The Full text is used inside an open dropdown item, and Closed in the selection box.
    /// Changing either one re-applies the choice right away.
    /// </summary>
    public static readonly DependencyProperty FullProperty =
        DependencyProperty.RegisterAttached(
            "Full", typeof(string), typeof(ComboBoxSelectionText),
            new PropertyMetadata(null, OnTextChanged));

    public static readonly DependencyProperty ClosedProperty =
        DependencyProperty.RegisterAttached(
            "Closed", typeof(string), typeof(ComboBoxSelectionText),
            new PropertyMetadata(null, OnTextChanged));

    // Set to true once we've subscribed to the TextBlock's Loaded event,
    // so we don't double-hook when Full or Closed change later.
    private static readonly DependencyProperty HookedProperty =
        DependencyProperty.RegisterAttached(
            "Hooked", typeof(bool), typeof(ComboBoxSelectionText),
            new PropertyMetadata(false));

    public static void SetFull(DependencyObject obj, string value)
        => obj.SetValue(FullProperty, value);

    public static void SetClosed(DependencyObject obj, string value)
        => obj.SetValue(ClosedProperty, value);

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only a TextBlock is handled. On any other element the value is stored but has no effect.
        if (d is not TextBlock text)
        {
            return;
        }

        // Before the TextBlock is loaded it has no parent yet, so this first pass falls through to
        // the Full text.
        Apply(text);

        // Wire the Loaded subscription once per TextBlock; the lambda re-applies once the
        // TextBlock sits in the tree and its host (selection box or dropdown item) is known.
        if ((bool) text.GetValue(HookedProperty))
        {
            return;
        }

        text.SetValue(HookedProperty, true);
        text.Loaded += (_, _) => Apply(text);
    }

    private static void Apply(TextBlock text)
    {
        var full = text.GetValue(FullProperty) as string;
        var closed = text.GetValue(ClosedProperty) as string;

        // Walk up the tree; the nearest ComboBoxItem or ComboBox decides. A dropdown item sits
        // inside a ComboBoxItem, while the closed selection box reaches the ComboBox first.
        var parent = VisualTreeHelper.GetParent(text);
        while (parent != null)
        {
            if (parent is ComboBoxItem)
            {
                text.Text = full ?? closed ?? string.Empty;
                return;
            }

            if (parent is ComboBox)
            {
                text.Text = closed ?? full ?? string.Empty;
                return;
            }

            parent = VisualTreeHelper.GetParent(parent);
        }

        // When the TextBlock is outside any combo box, or not in the tree yet, the Full text is
        // shown.
        text.Text = full ?? closed ?? string.Empty;
    }
}
