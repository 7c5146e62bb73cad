using CommunityToolkit.Mvvm.ComponentModel;

namespace AlmeBex.ViewModels;

/// <summary>
/// One "Who's assigned?" toggle item: <see cref="IsAssigned"/> changes on this row's own
/// toggle and each change is persisted.
/// </summary>
public sealed partial class SpellingReaderAssignItem : ObservableObject
{
    private readonly Func<Task> _persist;

    public string Name { get; }

    [ObservableProperty]
    private bool _isAssigned;

    public SpellingReaderAssignItem(
        Guid readerId,
        string name,
        bool isAssigned,
        Func<Task> persist)
    {
        Name = name;

        _persist = persist;
        // Sets the field directly so the initial value does not run OnIsAssignedChanged and
        // persist.
        _isAssigned = isAssigned;
    }

    partial void OnIsAssignedChanged(bool value)
    {
        // Runs on every toggle change and is not awaited.
        _ = _persist();
    }
}
