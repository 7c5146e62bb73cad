using CommunityToolkit.Mvvm.ComponentModel;
using AlmeBex.Core.Models;
using AlmeBex.Core.Services;

namespace AlmeBex.ViewModels;

/// <summary>One alignment unit as a display cell (design §2). Mutable: the
/// reader's word state and group membership change while cells stay alive.
/// The UI rebinds per-cell styles imperatively; this VM is the
/// testable backing state.</summary>
public sealed partial class InlineUnitVm : ReportCellVm, IReportClipTarget
{
    readonly CharAlignment unit;
    readonly int index;
    readonly string referenceDisplay;
    readonly string saidDisplay;
    readonly bool saidDiffers;
    readonly bool usesCharacterScript;
    readonly double? startSec;
    readonly double? endSec;
    CellGroupVm? group;
    readonly BookReadingRow? row;

    /// <summary>
    /// The constructor writes the backing field directly, so no change notification fires during
    /// construction.
    /// </summary>
    [ObservableProperty]
    private ReadingCharState state = ReadingCharState.Pending;

    /// <summary>
    /// CellGroupVm sets this for every cell in the group, so a whole group lights up together.
    /// </summary>
    [ObservableProperty]
    private bool isPlayingWord;

    public InlineUnitVm(InlineAlignmentUnit unit, bool usesCharacterScript)
    {
        // Keep the inner CharAlignment. The display text and SaidDiffers come from the outer
        // InlineAlignmentUnit.
        this.unit = unit.Unit;
        index = unit.Index;
        referenceDisplay = unit.ReferenceDisplay;
        this.usesCharacterScript = usesCharacterScript;
        // A substituted unit reads as Forgotten, a missed one as Skipped; the rest start as
        // Pending.
        state = this.unit.Kind == AlignmentType.Substituted ? ReadingCharState.Forgotten
            : this.unit.Kind == AlignmentType.Missed ? ReadingCharState.Skipped
            : ReadingCharState.Pending;

        saidDisplay = unit.SaidDisplay;
        saidDiffers = unit.HasSaid && unit.SaidDisplay != unit.ReferenceDisplay;
    }

    public CharAlignment Unit => unit;
    public int Index => index;
    public string ReferenceDisplay => referenceDisplay;
    public string SaidDisplay => saidDisplay;
    public bool SaidDiffers => saidDiffers;
    public bool UsesCharacterScript => usesCharacterScript;
    public double? StartSec { init => startSec = value; }
    public double? EndSec { init => endSec = value; }

    /// <summary>The cell's group; the VM's cell collection is rebuilt whenever
    /// group membership changes, so this never mutates a bound list (design
    /// §3: the library is forced to react to change via new collections).</summary>
    public CellGroupVm? Group
    {
        set => group = value;
    }

    /// <summary>Word form: the numeric token this cell draws. Null in free
    /// form.</summary>
    public BookReadingRow? Row
    {
        init => row = value;
    }

    /// <summary>True while playback is inside this cell's group.</summary>
    [ObservableProperty]
    private bool isActive;

    public double? ClipStart => startSec ?? group?.ClipStart;
    public double? ClipEnd => endSec ?? group?.ClipEnd;
}
