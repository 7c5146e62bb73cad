using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using JetBrains.Annotations;

namespace AlmeBex.ViewModels;

/// <summary>One queued-edit row for the profile Activity view — a grouped book edit,
/// or (when expanded) one of its contained page edits.</summary>
[UsedImplicitly]
public sealed partial class ActivityRow : ObservableObject
{
	/// <summary>
	/// Display strings are precomputed by whoever builds the row; the row does no formatting of its
	/// own.
	/// </summary>
	public required string KindText { get; init; }
	public required string ReaderName { get; init; }
	public required string Title { get; init; }
	public required string ResultText { get; init; }
	public string? DurationText { get; init; }
	public string? CountText { get; init; }
	public required string WhenText { get; init; }
	public required DateTimeOffset When { get; init; }
	/// <summary>
	/// Null means the row opens no dialog, so CanView is false.
	/// </summary>
	public object? DetailRequest { get; init; }

	/// <summary>For a grouped book edit only: a page summary shown in the echo line,
	/// e.g. "20 pages deleted". Null for standalone rows.</summary>
	public string? PagesText { get; init; }

	/// <summary>One-line context placed <i>before</i> this row when it starts an echo
	/// group — e.g. "↺ Duplicate of edits by another reader". Null for ordinary rows.</summary>
	public string? EchoText { get; init; }

	/// <summary>
	/// Rows with echo text get a context line placed before them.
	/// </summary>
	public bool IsEcho => EchoText is not null;

	/// <summary>Page edits grouped under a book edit (one row per edited page).</summary>
	public ObservableCollection<ActivityPageRow> Pages { get; } = new();

	/// <summary>
	/// The optional texts double as visibility flags: null hides the field, and an empty string
	/// still shows it.
	/// </summary>
	public bool HasDuration => DurationText is not null;
	public bool HasCount => CountText is not null;
	/// <summary>Only resolved, non-log edits link to a dialog.</summary>
	public bool CanView => DetailRequest is not null;

	/// <summary>True for a book edit with child page edits (a group header).</summary>
	public bool IsGroup => Pages.Count > 0;

	/// <summary>Expanded state for group rows. Toggled in place so only the chevron and
	/// child-row visibility update — the rest of the list is never rebuilt.</summary>
	[ObservableProperty] private bool isExpanded;
}

/// <summary>
/// A page edit shown nested under its book edit in the Activity view — a child of an
/// expanded <see cref="ActivityRow"/> group, not a standalone row.
/// </summary>
[UsedImplicitly]
public sealed class ActivityPageRow
{
	public required string PartText { get; init; }
	public required string ResultText { get; init; }
	public required string WhenText { get; init; }
	/// <summary>
	/// Null means this page row opens no dialog, so CanView is false.
	/// </summary>
	public object? DetailRequest { get; init; }
	public bool CanView => DetailRequest is not null;
}
