using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AlmeBex.ViewModels;

/// <summary>One spelling word on the report: the word, a short detail, the
/// cell mark, and whether it counts against the student (a 'weak' review
/// row). <paramref name="ScopeText"/> names the session on grouped lists.
/// </summary>
public sealed record SpellingReportWordRow(
    string WordText,
    string Detail,
    string MarkText,
    bool IsWeak,
    string ScopeText = "")
{
    /// <summary>Whether the scope column shows.</summary>
    public bool ShowScope => !string.IsNullOrEmpty(ScopeText);
}

/// <summary>One session of a student's test history: its mode, a short
/// date, its overall mark and emoji, and optional context pills.
/// <see cref="ShowScope"/> / <see cref="ShowReader"/> hide the context
/// pills where they have nothing to say.
/// </summary>
public sealed record SpellingSessionRow(
    Guid SessionId,
    string ModeText,
    string DateText,
    string MarkText,
    string Emoji,
    string ScopeText = "",
    string ReaderText = "")
{
    /// <summary>Whether the capture names narrower content than the Reader.</summary>
    public bool ShowScope => !string.IsNullOrEmpty(ScopeText);

    /// <summary>Whether the 📖 Reader pill shows.</summary>
    public bool ShowReader => !string.IsNullOrEmpty(ReaderText);
}

/// <summary>
/// A student's session source name plus its glyph — the key a test plot
/// line is named by.
/// </summary>
public sealed record SpellingPlotSourceKey(string Name, string Glyph);

/// <summary>
/// A student's session list label plus its colour — the key a test plot
/// line can be named and recoloured by.
/// </summary>
public sealed record SpellingPlotListKey(string ListLabel, string ColorHex);

/// <summary>A pair of transposed words and how often they occur.</summary>
public sealed class ReversalPairRow
{
    /// <summary>"dose ↔ dogs" — the two words of the collision.</summary>
    public string PairText { get; init; } = "";

    /// <summary>"2×".</summary>
    public string CountText { get; init; } = "";
}

/// <summary>One word and the spellings the student wrote for it.</summary>
public sealed class ReversalWordRow
{
    /// <summary>The word as read back.</summary>
    public string WordText { get; init; } = "";

    /// <summary>The distinct forms the student wrote, comma-joined.</summary>
    public string WroteText { get; init; } = "";
}

/// <summary>
/// One school-test photo: the bytes captured this session until the score
/// is saved, then the cloud blob path.
/// </summary>
public sealed partial class SchoolTestPhotoVm : ObservableObject
{
    /// <summary>
    /// The generator turns this field into a notifying Thumbnail property, which is why the class
    /// is partial. Only Thumbnail raises change notifications; PendingBytes, BlobPath and IsPending
    /// change silently, so a view bound to them won't refresh on ReplacePending or Promote by
    /// itself.
    /// </summary>
    [ObservableProperty]
    private object? _thumbnail;

    /// <summary>Captured bytes not yet uploaded, or null.</summary>
    public byte[]? PendingBytes { get; private set; }

    /// <summary>
    /// Cloud blob path once uploaded, or null while pending. The cell
    /// prefers the pending bytes, so promote must clear them.
    /// </summary>
    public string? BlobPath { get; private set; }

    /// <summary>True until uploaded.</summary>
    public bool IsPending => BlobPath is null;

    /// <summary>False for the overview's read-only tiles.</summary>
    public bool CanRemove { get; init; } = true;

    /// <summary>Replaces the pending bytes.</summary>
    public void ReplacePending(byte[] bytes) => PendingBytes = bytes;

    /// <summary>Drops the bytes and records the uploaded blob.</summary>
    public void Promote(string blobPath)
    {
        // After this, PendingBytes is null and IsPending is false. A later ReplacePending would
        // set bytes again while IsPending stays false.
        PendingBytes = null;
        // IsPending reads only this path, so passing null here leaves the photo pending even
        // though its bytes are gone. A second Promote overwrites the earlier path.
        BlobPath = blobPath;
    }
}

/// <summary>
/// One checked word of a school test: the word, its verdict in words, the
/// transcription of what the student wrote, and whether it needs review.
/// </summary>
public sealed record SchoolTestWordRow(
    string WordText,
    string Verdict,
    string Transcription,
    bool NeedsReview);
