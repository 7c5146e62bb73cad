/*
 * Declares two private helper types nested in the play view model: one grouping a run's item
 * outcomes with a clip builder and a score chain, and one tying a card to a path and an optional
 * clip segment.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using AlmeBex.Core.Audio;
using AlmeBex.Core.Games;
using AlmeBex.Core.Services;
using AlmeBex.Core.Text;

namespace AlmeBex.ViewModels;

public partial class WordListPlayViewModel : ObservableObject
{
    private sealed class SpokenRun
    {
        public List<WordListItemOutcome> Outcomes { get; }

        public SpokenClipBuilder Clip { get; }

        public SequentialScoreChain Chain { get; }

        public SpokenRun(Action<Exception> onFaulted)
        {
        }
    }

    private sealed partial class PreparedTestItem
    {
        /// <summary>
        /// Being required, Card must be set in every object initializer, while the other three
        /// properties may be left unset.
        /// </summary>
        public required ListCard Card { get; init; }

        public string Path { get; init; }

        /// <summary>
        /// Window and SegmentIndex are nullable, so an item can exist without a clip segment.
        /// </summary>
        public SpokenClipBuilder.Segment? Window { get; init; }

        public int? SegmentIndex { get; init; }
    }
}
