using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace AlmeBex.Controls;

// Keeps a ComboBox of whole-minute times in sync with a SelectedTime
// dependency property. Both directions (UI <- VM and VM <- UI) go through
// that property.
public class TimeField : ContentControl
{
    private bool _syncing;
    private readonly Action _refreshAccessibleName;
    private readonly ComboBox _inner;

    public static readonly DependencyProperty SelectedTimeProperty =
        DependencyProperty.Register(nameof(SelectedTime), typeof(TimeSpan?),
            typeof(TimeField),
            new PropertyMetadata(null, OnSelectedTimeChanged));

    public static readonly DependencyProperty HeaderProperty =
        DependencyProperty.Register(nameof(Header), typeof(object),
            typeof(TimeField),
            new PropertyMetadata(null, OnHeaderChanged));

    public static readonly DependencyProperty MinuteIncrementProperty =
        DependencyProperty.Register(nameof(MinuteIncrement), typeof(int),
            typeof(TimeField),
            new PropertyMetadata(5, OnMinuteIncrementChanged));

    public TimeSpan? SelectedTime
    {
        get => (TimeSpan?)GetValue(SelectedTimeProperty);
        set => SetValue(SelectedTimeProperty, value);
    }

    public object Header
    {
        get => GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }

    private static void OnHeaderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // What a screen reader hears is the combo's label — "Time,
        // 10:00" rather than a bare, unlabeled "10:00" combo.
        ((TimeField)d)._refreshAccessibleName();
    }

    public int MinuteIncrement
    {
        get => (int)GetValue(MinuteIncrementProperty);
        set => SetValue(MinuteIncrementProperty, value);
    }

    /// <summary>
    /// The accessible name reads Header at call time, so the closure is refreshed on header changes
    /// and again on Loaded.
    /// </summary>
    public TimeField()
    {
        var inner = new ComboBox();
        _inner = inner;
        Content = inner;
        _refreshAccessibleName = () =>
            AutomationProperties.SetName(inner, Header?.ToString() ?? string.Empty);
        ApplyIncrement();
        _inner.SelectionChanged += OnInnerSelectionChanged;
        // Loaded lands after the header DP applies, so refreshing there
        // leaves the final accessible name in place.
        Loaded += OnLoaded;
    }

    private void ApplyIncrement()
    {
        // Clamping to 1 keeps a zero or negative increment from looping forever or dividing by
        // zero below.
        var step = Math.Max(1, MinuteIncrement);
        // The array length equals the loop's iteration count, e.g. a step of 5 gives 288 slots and
        // a step of 7 gives ceil(205.7) = 206 slots, the last at 23:55.
        var slots = new Slot[(int)Math.Ceiling(1440.0 / step)];
        var i = 0;
        for (var m = 0; m < 1440; m += step)
        {
            var t = TimeSpan.FromMinutes(m);
            // Today's date only supplies a DateTime for the culture's short-time format; the slot
            // keeps the bare TimeSpan.
            slots[i++] = new Slot(t, DateTime.Today.Add(t).ToString("t"));
        }

        _inner.ItemsSource = slots;
    }

    private void PushToViewModel(TimeSpan? value)
    {
        SelectedTime = value;
    }

    private void SelectInner(TimeSpan? value)
    {
        // A null time clears the combo's selection rather than picking a slot.
        if (value is not { } v) { _inner.SelectedItem = null; return; }

        // Snap to the matching slot so the combo shows a real selection.
        foreach (var slot in (Slot[])_inner.ItemsSource!)
        {
            if (slot.Value == v) { _inner.SelectedItem = slot; return; }
        }

        // Off-grid (e.g. a value that isn't a multiple of the increment): show
        // nothing selected but keep the underlying value intact — the user's
        // next change will replace it with a real slot.
        _inner.SelectedItem = null;
    }

    private static void OnSelectedTimeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var self = (TimeField)d;
        // SelectInner raises SelectionChanged, so the flag keeps that event from writing back.
        // Without it, an off-grid value would be pushed back as null and lost.
        if (self._syncing) return;
        self._syncing = true;
        try { self.SelectInner((TimeSpan?)e.NewValue); }
        finally { self._syncing = false; }
    }

    private static void OnMinuteIncrementChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((TimeField)d).ApplyIncrement();
    }

    private void OnInnerSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes caused by SelectInner are ignored; only user picks reach SelectedTime.
        if (_syncing) return;
        PushToViewModel((_inner.SelectedItem as Slot)?.Value);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _refreshAccessibleName();
    }

    /// <summary>
    /// ToString returns Label so the combo shows the formatted time without an item template.
    /// </summary>
    private sealed record Slot(TimeSpan Value, string Label)
    {
        public override string ToString() => Label;
    }
}
