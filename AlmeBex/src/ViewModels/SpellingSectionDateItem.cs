using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlmeBex.Core.Spelling;

namespace AlmeBex.ViewModels;

/// <summary>
/// One book section's scheduled test date; <see cref="Date"/> changes on this row's own
/// picker/clear edit and each change is persisted.
/// </summary>
public sealed partial class SpellingSectionDateItem : ObservableObject
{
    private readonly Func<int, DateOnly?, Task> _persist;
    private readonly SectionTestDateValue _value;

    public int SectionIndex { get; }

    public string Title { get; }

    /// <summary>This row's scheduled date; <see langword="null"/> unset. Persisted on every
    /// user change (picker or clear), fire-and-forget.</summary>
    [ObservableProperty]
    private DateTimeOffset? _date;

    public SpellingSectionDateItem(
        int sectionIndex,
        string title,
        DateOnly? date,
        Func<int, DateOnly?, Task> persist)
    {
        SectionIndex = sectionIndex;
        Title = title;

        _persist = persist;
        // _value and _persist must exist before Date is set, because the setter runs
        // OnDateChanged, which reads both.
        _value = new SectionTestDateValue(date);
        Date = ToOffset(date);
    }

    [RelayCommand]
    private void ClearDate() => Date = null;

    partial void OnDateChanged(DateTimeOffset? value)
    {
        // Nothing is persisted when CommitLocal returns false.
        if (!_value.CommitLocal(FromOffset(value)))
        {
            return;
        }

        // Not awaited, so a failed save is not observed here.
        _ = _persist(SectionIndex, FromOffset(value));
    }

    /// <summary>Maps the picker's <see cref="DateTimeOffset"/> (a calendar date at
    /// midnight in its own offset) to a <see cref="DateOnly"/>, and back.</summary>
    private static DateOnly? FromOffset(DateTimeOffset? value) => value is null
        ? null
        : DateOnly.FromDateTime(value.Value.DateTime);

    /// <summary>
    /// Offset zero keeps DateTime on the same day, so ToOffset then FromOffset returns the
    /// input. A picker value of 00:30 at +02:00 is read in its own offset, so FromOffset
    /// yields that same calendar date.
    /// </summary>
    private static DateTimeOffset? ToOffset(DateOnly? value) => value is null
        ? null
        : new DateTimeOffset(value.Value.Year, value.Value.Month, value.Value.Day, 0, 0, 0, TimeSpan.Zero);
}
