/*
 * Holds nested state for an echo reading pass: a pass fixed to one book, language and unit gathers
 * page captures, each pairing a page with its recording session and a gap counter; a record
 * supplies reading-level picker entries.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Services;

namespace AlmeBex.ViewModels;

public partial class ReadingViewModel : ObservableObject, IReadAloudTransport
{
    private sealed class EchoPass
    {
        public required Book Book { get; init; }

        public required string Language { get; init; }

        public required string Unit { get; init; }

        public List<EchoPageCapture> Pages { get; } = [];

        public EchoPageCapture? Current;

        public bool Unavailable;

        public Guid? Type { get; init; }

        public IReadOnlyList<string> Reference { get; init; } = [];

        public string ReferenceText { get; init; } = "";

        public bool Endless { get; init; }

        /// <summary>
        /// Defaults to the moment the pass object is created.
        /// </summary>
        public DateTimeOffset StartedAt { get; init; } = DateTimeOffset.Now;

        /// <summary>
        /// Counts reference entries, not captured Pages, so the two can differ.
        /// </summary>
        public int Total => Reference.Count;
    }

    private sealed class EchoPageCapture
    {
        public required Page Page { get; init; }

        public required IRecordingSession Session { get; init; }

        public int GapCount;
    }

    /// <summary>One option in the language's reading-level picker.</summary>
    public sealed partial record ReadingLevelOption(string Id, string Label)
    {
        /// <summary>
        /// Returns Label so text shown through ToString is the label, not the record's generated
        /// member listing.
        /// </summary>
        public override string ToString() => Label;
    }
}
