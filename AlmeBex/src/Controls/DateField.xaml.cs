/*
 * Wraps a CalendarDatePicker and keeps the SelectedDate property and the picker's Date in step in
 * both directions. A shared _syncing flag stops one side's update from echoing back through the
 * other. Time of day is dropped before a value reaches the picker. After each sync the accessible
 * name is rebuilt from the picker's current day.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace AlmeBex.Controls;

/// <summary>
/// A single-date picker built on WinUI's <see cref="CalendarDatePicker"/>.
/// </summary>
/// <remarks>
/// Keeps <see cref="SelectedDate"/> in sync with the inner picker in both directions and
/// exposes the chosen day through the control's accessible name.
/// </remarks>
public class DateField : ContentControl
{
    /// <summary>
    /// True while one direction of the sync is writing, so the change handler on the other side
    /// returns instead of writing back.
    /// </summary>
    private bool _syncing;
    private readonly Action _refreshAccessibleName;

    public static readonly DependencyProperty SelectedDateProperty =
        DependencyProperty.Register(
            nameof(SelectedDate),
            typeof(DateTimeOffset?),
            typeof(DateField),
            new PropertyMetadata(null, OnSelectedDateChanged));

    public DateTimeOffset? SelectedDate
    {
        get => (DateTimeOffset?) GetValue(SelectedDateProperty);
        set => SetValue(SelectedDateProperty, value);
    }

    public static readonly DependencyProperty HeaderProperty =
        DependencyProperty.Register(
            nameof(Header),
            typeof(object),
            typeof(DateField),
            new PropertyMetadata(null, OnHeaderChanged));

    public object Header
    {
        get => GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }

    private static void OnHeaderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((DateField) d)._inner.Header = e.NewValue;

    public DateField()
    {
        _inner = new CalendarDatePicker
        {
            DisplayMode = CalendarViewDisplayMode.Month,
        };

        // Setting SelectedDate here runs OnSelectedDateChanged and then PushToViewModel, which
        // sees _syncing still true and returns, so the picker is not written again.
        _inner.DateChanged += (a, e) =>
        {
            if (_syncing)
            {
                return;
            }

            _syncing = true;
            SelectedDate = e.NewDate;
            _syncing = false;

            _refreshAccessibleName?.Invoke();
        };

        Content = _inner;

        // Pushes a value set before loading into the picker once the control is in the tree.
        Loaded += (_, _) => PushToViewModel(SelectedDate);

        _refreshAccessibleName = () =>
        {
            // Uses the long date pattern of the current culture, or "none" when the picker is
            // empty.
            var day = _inner.Date is { } date
                ? date.ToString("D", System.Globalization.CultureInfo.CurrentCulture)
                : "none";

            AutomationProperties.SetName(this,
                AlmeBex.UI.HostService.Host?.Localisation.T("A11y/DateField", ("day", day)) ??
                    $"Date {day}");
        };

        IsEnabledChanged += (_, _) => _refreshAccessibleName?.Invoke();
    }

    private void PushToViewModel(DateTimeOffset? value)
    {
        if (_syncing)
        {
            return;
        }

        _syncing = true;

        if (value == null)
        {
            _inner.Date = null;
        }
        else
        {
            var dateOnly = value.Value.Date;

            // Writes only when the day differs, so the same day at another time of day does not
            // cause a needless picker update.
            if (!_inner.Date.HasValue || _inner.Date.Value.Date != dateOnly)
            {
                _inner.Date = dateOnly;
            }
        }

        _syncing = false;

        _refreshAccessibleName?.Invoke();
    }

    private static void OnSelectedDateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((DateField) d).PushToViewModel(e.NewValue as DateTimeOffset?);

    private readonly CalendarDatePicker _inner;
}
