using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml.Media;
using Uno.Extensions.Equality;
using AlmeBex.Core.CloudBackend.Models;

#pragma warning disable CS1591, CS0612, CS3021, IDE1006, CA1822

namespace AlmeBex.ViewModels;

/// <summary>
/// A chat-history row.
/// </summary>
/// <param name="IsTutor">True for the tutor's messages.</param>
/// <param name="Speaker">Name of the speaker.</param>
/// <param name="Text">Message text.</param>
public sealed record WorksheetChatItem(bool IsTutor, string Speaker, string Text);

/// <summary>
/// A history row: a session plus the label shown for it.
/// </summary>
/// <param name="Id">Session id.</param>
/// <param name="Title">First line of the label.</param>
/// <param name="Subtitle">Second line of the label.</param>
/// <param name="Session">The session itself.</param>
public sealed partial record WorksheetHistoryItem(
	Guid Id,
	string Title,
	string Subtitle,
	WorksheetSession? Session)
	: IKeyEquatable<WorksheetHistoryItem>
{
	public bool KeyEquals(WorksheetHistoryItem? other) => other is not null && Id == other.Id;

	public int GetKeyHashCode() => Id.GetHashCode();
}

/// <summary>
/// A help-style option: a style plus its display name.
/// </summary>
/// <param name="Style">The level of help.</param>
/// <param name="Label">Display name.</param>
public sealed record WorksheetHelpStyleOption(WorksheetHelpStyle Style, string Label);

/// <summary>
/// An in-memory page source.
/// </summary>
/// <param name="Bytes">Page image bytes.</param>
/// <param name="Text">Page text.</param>
/// <param name="TextRead">True once the text has been read.</param>
internal sealed record WorksheetPageSource(byte[]? Bytes, string? Text, bool TextRead);

/// <summary>
/// One pending worksheet page.
/// </summary>
public sealed partial class PendingWorksheetPage : ObservableObject
{
	/// <summary>
	/// One-based page number shifted by NumberOffset. For example, Index 2 with NumberOffset 3
	/// gives 5.
	/// </summary>
	public int Number => Index + 1 + NumberOffset;

	public string Label => $"Page {Number}";

	/// <summary>
	/// Zero-based position in the pending list. Number and Label are computed, so changing Index or
	/// NumberOffset must raise their change notices too, or bound labels keep the old number.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(Number), nameof(Label))]
	public partial int Index { get; set; }

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(Number), nameof(Label))]
	public partial int NumberOffset { get; set; }

	[ObservableProperty]
	public partial bool CanMoveUp { get; set; }

	[ObservableProperty]
	public partial bool CanMoveDown { get; set; }

	[ObservableProperty]
	public partial ImageSource? Preview { get; set; }

	/// <summary>
	/// Must be set by the object initializer. default! only hides the nullable warning, so a page
	/// built without it holds null.
	/// </summary>
	internal WorksheetPageSource Source { get; init; } = default!;
}
