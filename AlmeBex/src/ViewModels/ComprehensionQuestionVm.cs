using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using AlmeBex.Core.Comprehension;

namespace AlmeBex.ViewModels;

/// <summary>
/// One multiple-choice question on the Comprehension card: its prompt, its <see cref="ComprehensionOptionVm"/>s and the learner's
/// choice. Nothing here is persisted.
/// </summary>
public sealed partial class ComprehensionQuestionVm : ObservableObject
{
    private readonly ComprehensionItem _item;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowOutcome))]
    private bool isChecked;

    /// <param name="item">The underlying question.</param>
    public ComprehensionQuestionVm(ComprehensionItem item)
    {
        _item = item;
        Prompt = item.Prompt;

        // Each option's Index is its position in item.Options, which is what Select and Reveal
        // compare against AnswerIndex.
        Options = new ObservableCollection<ComprehensionOptionVm>(
            item.Options.Select((text, index) => new ComprehensionOptionVm(this, text, index)));
    }

    /// <summary>The display prompt.</summary>
    public string Prompt { get; }

    /// <summary>The candidate answers. This collection is what the UI binds to.</summary>
    public ObservableCollection<ComprehensionOptionVm> Options { get; }

    /// <summary>The learner's choice - the index of the selected option, or <c>null</c> before they choose. Set from
    /// <see cref="ComprehensionOptionVm"/>'s <c>ChooseCommand</c>.</summary>
    public int? SelectedIndex { get; private set; }

    /// <summary>True once an option has been chosen - the visibility toggle for the question's outcome glyph.</summary>
    public bool ShowOutcome => SelectedIndex != null;

    /// <summary>The outcome glyph shown against a chosen option - a check if it was the right one, a cross if not.</summary>
    public string OutcomeGlyph => SelectedIndex == null
        ? string.Empty
        : SelectedIndex == _item.CorrectIndex ? "✓" : "✗";

    /// <summary>The hint shown after the question has been revealed; empty when there is none.</summary>
    public string CorrectAnswerText { get; private set; } = string.Empty;

    /// <summary>True while the hint is showing - the toggle for <see cref="CorrectAnswerText"/>.</summary>
    public bool HasCorrectAnswerText => !string.IsNullOrEmpty(CorrectAnswerText);

    /// <summary>Records the learner's choice: marks the chosen option, then reveals the outcome.</summary>
    internal void Select(int index)
    {
        // SelectedIndex has a plain setter that raises nothing, so the properties derived from it
        // are raised by hand.
        SelectedIndex = index;
        OnPropertyChanged(nameof(ShowOutcome));
        OnPropertyChanged(nameof(OutcomeGlyph));

        // This must run before Reveal, because each option's Reveal reads its own IsSelected to
        // decide whether it is a wrong choice.
        for (int i = 0; i < Options.Count; i++)
        {
            Options[i].SetSelected(i == index);
        }

        // Every choice reveals at once, and a later choice recomputes each option's verdict from
        // the new selection.
        Reveal();
    }

    /// <summary>
    /// Sets the hint text and shows each option's verdict (which one is the correct answer) for this question.
    /// </summary>
    internal void Reveal()
    {
        bool scored = IsChecked;

        CorrectAnswerText = _item.IsWrongChoice(SelectedIndex) && !scored ? $"The answer is “{_item.CorrectOption}”." : string.Empty;
        // CorrectAnswerText's setter raises nothing either, so both it and its visibility toggle
        // are raised here.
        OnPropertyChanged(nameof(CorrectAnswerText));
        OnPropertyChanged(nameof(HasCorrectAnswerText));

        // All options are revealed, not just the chosen one, so the right answer shows even after
        // a wrong pick.
        for (int i = 0; i < Options.Count; i++)
        {
            Options[i].Reveal(_item.CorrectIndex);
        }
    }
}
