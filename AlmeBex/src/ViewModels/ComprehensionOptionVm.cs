using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace AlmeBex.ViewModels;

/// <summary>
/// One candidate answer on a <see cref="ComprehensionQuestionVm"/>'s card: its text, its position in the question's options,
/// and the flags that paint it and toggle the learner's choice.
///
/// Selecting it is just <see cref="ChooseCommand"/> - bind that to the option's button. It steps into the paired question
/// (<see cref="ComprehensionQuestionVm.Select"/>), which fans the selection out across its options via <see cref="SetSelected"/>.
///
/// The colours are derived here from <see cref="IsSelected"/>, <see cref="IsCorrectAnswer"/> and <see cref="IsWrongChoice"/>,
/// so the UI binds straight to <see cref="Brush"/> (the option's surface) and <see cref="Tint"/> (its stronger wash).
/// </summary>
public sealed partial class ComprehensionOptionVm : ObservableObject
{
    /// <summary>
    /// The owning question, so a choice goes through it and every sibling option's selection gets
    /// updated together.
    /// </summary>
    private readonly ComprehensionQuestionVm _question;

    /// <summary>True once this is the learner's selected option.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Brush))]
    [NotifyPropertyChangedFor(nameof(Tint))]
    private bool isSelected;

    /// <summary>True once this is revealed as the right answer.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Brush))]
    [NotifyPropertyChangedFor(nameof(Tint))]
    private bool isCorrectAnswer;

    /// <summary>True once this option is revealed as the learner's wrong choice.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Brush))]
    [NotifyPropertyChangedFor(nameof(Tint))]
    private bool isWrongChoice;

    /// <summary>True while the learner can pick this option.</summary>
    [ObservableProperty]
    private bool isEnabled;

    /// <summary>
    /// The index must equal this option's position in the question's Options, since selection and
    /// verdict are matched by that number.
    /// </summary>
    public ComprehensionOptionVm(ComprehensionQuestionVm question, string text, int index)
    {
        _question = question;
        Text = text;
        Index = index;
    }

    /// <summary>The candidate's text.</summary>
    public string Text { get; }

    /// <summary>This option's position in the paired question's options.</summary>
    public int Index { get; }

    /// <summary>The option's surface colour - the right answer green, a wrong choice red, a selection accent, otherwise
    /// transparent, with the right answer taking precedence over the learner's pick.</summary>
    public SolidColorBrush Brush => new(
        IsCorrectAnswer ? Color.FromArgb(0x33, 0x2E, 0x7D, 0x32)
        : IsWrongChoice ? Color.FromArgb(0x33, 0xC6, 0x28, 0x28)
        : IsSelected ? Color.FromArgb(0x33, 0x15, 0x65, 0xC0)
        : Color.FromArgb(0x00, 0x00, 0x00, 0x00));

    /// <summary>A stronger wash of the same role, so the verdict reads at a glance.</summary>
    public SolidColorBrush Tint => new(
        IsCorrectAnswer ? Color.FromArgb(0x99, 0x2E, 0x7D, 0x32)
        : IsWrongChoice ? Color.FromArgb(0x99, 0xC6, 0x28, 0x28)
        : IsSelected ? Color.FromArgb(0x99, 0x15, 0x65, 0xC0)
        : Color.FromArgb(0x00, 0x00, 0x00, 0x00));

    /// <summary>Steps into the paired question to record the learner's choice of this option.</summary>
    [RelayCommand]
    private void Choose()
    {
        // This does not set IsSelected itself. The question calls SetSelected on every option, so
        // only the chosen one ends up selected.
        _question.Select(Index);
    }

    /// <summary>Marks whether this is the learner's selected option.</summary>
    internal void SetSelected(bool selected)
    {
        IsSelected = selected;
    }

    /// <summary>Shows whether this option is the right answer, or the learner's wrong choice.</summary>
    internal void Reveal(int correctIndex)
    {
        // Set whether or not the learner chose it, and it wins over the other flags in Brush and
        // Tint, so the answer always paints green.
        IsCorrectAnswer = Index == correctIndex;
        // This relies on IsSelected already being current. For example, with answer 2 and pick 0,
        // option 0 paints red, option 2 green and option 1 stays transparent.
        IsWrongChoice = IsSelected && Index != correctIndex;
    }
}
