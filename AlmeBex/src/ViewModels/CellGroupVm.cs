using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using AlmeBex.Core.Models;
using AlmeBex.Core.Services;

namespace AlmeBex.ViewModels;

/// <summary>One visual group of cells with a sane maximum width, basic-font
/// punctuation cells standing between words (design §2, §4.2).</summary>
public sealed partial class CellGroupVm : ObservableObject, IReportClipTarget
{
    /// <summary>
    /// These fields are set only through init accessors, so a group's row and range are fixed once
    /// it is built. BoxState and BoxTooltip are computed from row on every read, and no change
    /// notification is raised for them.
    /// </summary>
    readonly BookReadingRow? row;
    readonly double? startSec;
    readonly double? endSec;
    readonly bool hasAudio;
    readonly int segmentIndex;
    readonly int firstUnit;
    readonly int lastUnit;
    readonly bool canAdjust;
    readonly bool isAdjusted;
    readonly bool bare;

    /// <summary>
    /// The collection instance never changes, so bindings keep seeing the same list.
    /// </summary>
    public ObservableCollection<InlineUnitVm> Cells { get; } = [];

    /// <summary>
    /// With no row, BoxState reads Pending and BoxTooltip is empty.
    /// </summary>
    public BookReadingRow? Row { init => row = value; }

    public double? StartSec { init => startSec = value; }
    public double? EndSec { init => endSec = value; }
    public bool HasAudio { init => hasAudio = value; }
    public double? ClipStart => hasAudio ? startSec : null;
    public double? ClipEnd => hasAudio ? endSec : null;

    // The adjust box's identity — the group is a valid adjust target exactly
    // when these are set (design factory-doc §1): segment, unit range.
    public int SegmentIndex { get => segmentIndex; init => segmentIndex = value; }
    public int FirstUnit { get => firstUnit; init => firstUnit = value; }
    public int LastUnit { get => lastUnit; init => lastUnit = value; }
    public bool CanAdjust { init => canAdjust = value; }
    public bool IsAdjusted { init => isAdjusted = value; }
    public string AdjustTooltip { get; } = "";

    /// <summary>Basic font — the visual size reduction applies; character
    /// groups never shrink.</summary>
    public bool Bare { init => bare = value; }

    /// <summary>The recording box's face for the current row state (design
    /// §2: Pending/Hit/Miss/NoSpan/Zero). Hit/Miss is the contextual
    /// done-state box; NoSpan renders the box-slash "I win" icon; Zero
    /// renders the presentation-slash "pause clips" icon.</summary>
    public RecordingBoxState BoxState =>
        row is null ? RecordingBoxState.Pending : ReadingRowLogic.BoxState(row);

    /// <summary>"{pause}s pause · sensitivity up/down", appended only on the
    /// NoSpan/Zero start (design).</summary>
    public string BoxTooltip =>
        row is null
            ? ""
            : ReadingRowLogic.BoxTooltip(row, BoxState, ReadingRowLogic.DefaultSilenceSecs);

    /// <summary>The whole group is the player while it sings.</summary>
    [ObservableProperty]
    private bool isPlayingWord;

    /// <summary>
    /// Copy the group's flag onto each cell present now. A cell added later keeps its own flag
    /// until the next change.
    /// </summary>
    partial void OnIsPlayingWordChanged(bool value)
    {
        // A PropertyChanged handler that adds or removes cells during this loop makes the
        // enumeration throw InvalidOperationException.
        foreach (var cell in Cells)
        {
            cell.IsPlayingWord = value;
        }
    }
}
