using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using AlmeBex.Core.Games;

namespace AlmeBex.ViewModels;

public partial class WordListPlayViewModel : ObservableObject
{
    /// <summary>A spoken-test item prepared for one card: the tone notes to
    /// show and the tone issues found in the recording.</summary>
    private sealed partial class PreparedTestItem
    {
        /// <summary>
        /// The null! default only silences nullable warnings, so every initializer must set both
        /// lists.
        /// </summary>
        public IReadOnlyList<string> ToneNotes { get; init; } = null!;
        public IReadOnlyList<WordListToneIssue> ToneIssues { get; init; } = null!;
    }
}
