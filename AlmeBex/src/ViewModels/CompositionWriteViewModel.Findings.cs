using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlmeBex.Core.CloudBackend.Composition;
using AlmeBex.Core.CloudBackend.Data.Blob;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Composition;

namespace AlmeBex.ViewModels;

public partial class CompositionWriteViewModel
{
    /// <summary>One finding row plus the child-facing labels. We bind to the row (rather than
    /// to the entity) so the rest of the page doesn't depend on CompositionFinding's shape.</summary>
    public sealed partial record FindingRow(CompositionFinding Finding) : Uno.Extensions.Equality.IKeyEquatable<FindingRow>, System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        /// <summary>Tells the screen that <see cref="IsDismissed"/> reads differently after a flip.</summary>
        public void NotifyDismissed() => PropertyChanged?.Invoke(this, new(nameof(IsDismissed)));

        /// <summary>
        /// The criterion name from the finding is turned into a child-facing label by the catalog.
        /// </summary>
        public string CategoryLabel => LearningCriterionCatalog.LabelForName(Finding.Category.ToString());
        public string Excerpt => $"«{Finding.Excerpt}»";
        public string Explanation => Finding.Explanation;
        public string Suggestion => Finding.Suggestion ?? string.Empty;
        public bool HasSuggestion => !string.IsNullOrWhiteSpace(Finding.Suggestion);
        /// <summary>Feedback on the criterion's second component, when the model surfaced one.
        /// Shown as a small note under the suggestion.</summary>
        public string ComponentFeedback => Finding.ComponentFeedback ?? string.Empty;
        /// <summary>True when there's component feedback to show.</summary>
        public bool HasComponentFeedback => !string.IsNullOrWhiteSpace(Finding.ComponentFeedback);
        public bool IsUnsure => Finding.Confidence == CompositionFindingConfidence.Low;
        /// <summary>
        /// Read straight from the finding on each access, so ToggleDismiss flipping
        /// Finding.DismissedByParent changes this without building a new row.
        /// </summary>
        public bool IsDismissed => Finding.DismissedByParent;
        /// <summary>True once a newer assessment has replaced what this finding said.</summary>
        public bool IsSuperseded => Finding.SupersededAt is not null;

        public bool KeyEquals(FindingRow? other) => other is not null && Finding.Id == other.Finding.Id;

        public int GetKeyHashCode() => Finding.Id.GetHashCode();
    }

    /// <summary>One row of the criterion summary — what the checklist showed the child
    /// for a criterion, and its state.</summary>
    public sealed record CriterionRow(CompositionCriterion Criterion)
    {
        public string Label => LearningCriterionCatalog.LabelForName(Criterion.Key);
        public string StateLabel => LabelForState(Criterion.State);
        public string Note => Criterion.Note;
        public bool HasNote => !string.IsNullOrWhiteSpace(Criterion.Note);
    }

    private static string LabelForState(CompositionCriterionState state) => state switch
    {
        CompositionCriterionState.Yes => "Done",
        CompositionCriterionState.No => "Not yet",
        _ => "Not sure",
    };
}
