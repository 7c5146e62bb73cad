using System.Collections.ObjectModel;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.Models;
using AlmeBex.Core.Services;

namespace AlmeBex.ViewModels;

/// <summary>
/// The reviewer's pass over one reading's marks: every unit the engine marked wrong, each of which
/// can be turned to correct. Saving stores the overrides (SB reading_mark_overrides) with the
/// score they give; the stored alignment itself never changes.
/// </summary>
public sealed class MarkReviewSession
{
    private readonly IReadOnlyList<CharAlignment> _alignment;

    public MarkReviewSession(Guid sessionId, IReadOnlyList<CharAlignment> alignment, IEnumerable<int> corrected)
    {
        SessionId = sessionId;
        _alignment = alignment;
        var done = corrected.ToHashSet();
        for (var i = 0; i < alignment.Count; i++)
        {
            var unit = alignment[i];
            if (unit.Kind is AlignmentType.Match or AlignmentType.Inserted || unit.ReferenceIndex < 0) continue;
            var row = new MarkReviewRow
            {
                ReferenceIndex = unit.ReferenceIndex,
                Word = unit.Expected ?? "",
                MachineVerdict = unit.Kind.ToString(),
                IsCorrected = done.Contains(unit.ReferenceIndex),
            };
            row.PropertyChanged += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
            Rows.Add(row);
        }
    }

    public Guid SessionId { get; }

    public ObservableCollection<MarkReviewRow> Rows { get; } = [];

    public bool HasRows => Rows.Count > 0;

    /// <summary>Raised when a row is turned to correct or back.</summary>
    public event EventHandler? Changed;

    /// <summary>The alignment as shown: corrected units read as matches.</summary>
    public IReadOnlyList<CharAlignment> Display
    {
        get
        {
            var corrected = Rows.Where(r => r.IsCorrected).Select(r => r.ReferenceIndex).ToHashSet();
            return _alignment
                .Select(a => corrected.Contains(a.ReferenceIndex) && a.Kind is AlignmentType.Missed or AlignmentType.Substituted
                    ? a with { Kind = AlignmentType.Match, Said = a.Expected }
                    : a)
                .ToList();
        }
    }

#pragma warning disable CS0618 // the score of the shown marks, as the reading was scored
    public ReadingScoreSummary Score => new ReadingScorer().Summarize(Display);
#pragma warning restore CS0618

    public Task SaveAsync(ISessionRepository sessions, string? reason, CancellationToken ct = default) =>
        sessions.SetMarkOverridesAsync(
            SessionId,
            Rows.Where(r => r.IsCorrected).Select(r => new MarkOverride(r.ReferenceIndex, AlignmentType.Match)).ToList(),
            Score,
            reason,
            ct);
}
