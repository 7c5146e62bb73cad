using CommunityToolkit.Mvvm.ComponentModel;

namespace AlmeBex.ViewModels;

/// <summary>
/// One drawn bar: its level plus its offset into the clip.
/// </summary>
public sealed partial class TrimBarVm : ObservableObject
{
    public required float Level { get; init; }
    public required double Seconds { get; init; }
    /// <summary>
    /// Only selection can change after creation; the generated Selected property raises change
    /// notifications.
    /// </summary>
    [ObservableProperty] private bool selected;
}
