/*
 * Holds one reviewed word with the engine's verdict, and IsCorrected switches its label between
 * marking the word correct and following that verdict.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace AlmeBex.ViewModels;

public sealed partial class MarkReviewRow : ObservableObject
{
    public required int ReferenceIndex { get; init; }
    public required string Word { get; init; }
    public required string MachineVerdict { get; init; }
    /// <summary>
    /// With MachineVerdict "wrong" and IsCorrected false, this reads: Will follow the engine's
    /// "wrong" verdict.
    /// </summary>
    public string ActionLabel => IsCorrected
        ? "Will be marked correct"
        : $"Will follow the engine's \"{MachineVerdict}\" verdict";

    [ObservableProperty]
    private bool isCorrected;

    /// <summary>
    /// ActionLabel is computed, so bindings refresh only through this notification.
    /// </summary>
    partial void OnIsCorrectedChanged(bool value) => OnPropertyChanged(nameof(ActionLabel));
}
