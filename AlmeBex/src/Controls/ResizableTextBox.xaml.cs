using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;

namespace AlmeBex.Controls;

public sealed partial class ResizableTextBox : UserControl
{
    /// <summary>
    /// Set while one side of the Text/Inner.Text pair is writing the other, so the change handler
    /// on the far side does not write the value back and loop.
    /// </summary>
    private bool _syncing;

    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(ResizableTextBox),
            new PropertyMetadata(string.Empty, OnTextChanged));

    public ResizableTextBox()
    {
        InitializeComponent();
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var s = d as ResizableTextBox;
		if (s is null) {
			return;
		}
        // Raise the flag before assigning Inner.Text so a TextChanged raised during the assignment
        // grows the box but does not push the same text back into Text.
        s._syncing = true;
        s.Inner.Text = (string)e.NewValue;
        s._syncing = false;
        s.GrowToFit();
    }

    // Inner TextBox edited directly (outside the field form): grow, then push to the binding.
    private void OnInnerTextChanged(object sender, TextChangedEventArgs e)
    {
        // Runs before the guard so the height follows the text whichever side changed it.
        GrowToFit();
        if (_syncing)
        {
            return;
        }
        _syncing = true;
        Text = Inner.Text;
        _syncing = false;
    }

    public static readonly DependencyProperty MinLinesProperty =
        DependencyProperty.Register(nameof(MinLines), typeof(int), typeof(ResizableTextBox),
            new PropertyMetadata(1, (d, a) => ((ResizableTextBox)d).ApplyMinHeight()));

    // Minimum height in lines (Entry minimum = 1 line).
    public int MinLines
    {
        get => (int)GetValue(MinLinesProperty);
        set => SetValue(MinLinesProperty, value);
    }

    public static readonly DependencyProperty MaxDragHeightProperty =
        DependencyProperty.Register(nameof(MaxDragHeight), typeof(double), typeof(ResizableTextBox),
            new PropertyMetadata(200d));

    // Drag can not go beyond this height; content scrolls instead.
    public double MaxDragHeight
    {
        get => (double)GetValue(MaxDragHeightProperty);
        set => SetValue(MaxDragHeightProperty, value);
    }

    public static readonly DependencyProperty PlaceholderTextProperty =
        DependencyProperty.Register(nameof(PlaceholderText), typeof(string), typeof(ResizableTextBox),
            new PropertyMetadata(string.Empty, (d, e) => ((ResizableTextBox)d).Inner.PlaceholderText = (string)e.NewValue));

    public string PlaceholderText
    {
        get => (string)GetValue(PlaceholderTextProperty);
        set => SetValue(PlaceholderTextProperty, value);
    }

    public static readonly DependencyProperty FieldNameProperty =
        DependencyProperty.Register(nameof(FieldName), typeof(string), typeof(ResizableTextBox),
            new PropertyMetadata(string.Empty, (d, e) => AutomationProperties.SetName(((ResizableTextBox)d).Inner, (string)e.NewValue)));

    // FieldName flows through to the inner editor.
    public string FieldName
    {
        get => (string)GetValue(FieldNameProperty);
        set => SetValue(FieldNameProperty, value);
    }

    private double TextLineHeight => Math.Ceiling(Inner.FontSize * 1.2);

    private double LineHeight
    {
        get
        {
            // ~1.2 × font size is one text line; add the TextBox chrome so the floor is content + chrome.
            var line = TextLineHeight;
            // Example: FontSize 14 gives line = ceil(16.8) = 17. Padding 6+6 and border 1+1 give
            // chrome = 12 + 2 + 2 = 16, so the floor is 33.
            var chrome = Inner.Padding.Top + Inner.Padding.Bottom
                         + Inner.BorderThickness.Top + Inner.BorderThickness.Bottom
                         + 2; // RowSpacing="2" gap before the grip
            return line + chrome;
        }
    }

    // Floor of MinLines lines: the one-line floor plus one text line per extra line.
    private double MinLinesHeight => LineHeight + Math.Max(0, MinLines - 1) * TextLineHeight;

    private void ApplyMinHeight()
    {
        // Minimum height is MinLines lines; the default of 1 is the Entry-size floor for short text.
        Inner.MinHeight = MinLinesHeight;
        GrowToFit();
    }

    // Entry grows word-by-word until its parent container stops it. This control
    // has no parent container, so once text wraps onto a second line (height passes
    // one line) the box grows to show it — nothing is clipped.
    private void GrowToFit()
    {
        var min = MinLinesHeight;
        // ActualHeight is 0 before the first layout pass, so an unmeasured box also takes the
        // floor. The 0.5 margin absorbs layout rounding.
        if (Inner.ActualHeight <= min + 0.5)
        {
            // Still on a single line (or not yet measured): stay at the Entry-size floor.
            Inner.MinHeight = min;
            return;
        }

        // More than one line: keep only the floor, so the box sizes itself to the lines it
        // holds and shrinks again when text is removed.
        Inner.MinHeight = min;
    }

    // Row grows/shrinks with the grip; drag can not pass MaxDragHeight — content scrolls instead.
    private void OnGripDragDelta(object sender, DragDeltaEventArgs e)
    {
        // The result is clamped to [LineHeight, MaxDragHeight], and LineHeight wins if
        // MaxDragHeight is set below it. Example: ActualHeight 120 and a drag of +150 with the cap
        // at 200 gives 200.
        Inner.MinHeight = Math.Max(LineHeight, Math.Min(Inner.ActualHeight + e.VerticalChange, MaxDragHeight));
    }

    // Return to the default Entry-size height (back to the floor).
    private void OnGripDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        ApplyMinHeight();
    }
}
