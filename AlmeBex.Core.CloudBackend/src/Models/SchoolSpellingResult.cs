namespace AlmeBex.Core.CloudBackend.Models;

/// <summary>One marked-test photo, recorded at the PARENT site (parent writes, kids SELECT). The
/// photos — one or more, 1..8 — live in the Blob container at
/// school-spelling/{family_id}/{user_id}/{id}.jpg (+ a max-edge-1024 .thumb.jpg sibling);
/// <see cref="PhotoBlobPath"/> is kept for pre-v3 single-photo rows, <see cref="PhotoBlobPaths"/>
/// is the set. POCO mirror of SchoolSpellingResultEntity.</summary>
public class SchoolSpellingResult
{
    public Guid Id { get; set; }
    /// <summary>The reader the result belongs to (kept in the row's user_id; the row's family_id is that reader's family).</summary>
    public Guid ReaderId { get; set; }
    public Guid FamilyId { get; set; }
    public Guid UserId { get; set; }
    public Guid BookId { get; set; }
    public int SectionIndex { get; set; }
    /// <summary>
    /// DateOnly carries no time or zone, so the test day does not shift between devices.
    /// </summary>
    public DateOnly TestDate { get; set; }
    /// <summary>
    /// Marks are decimal so half marks stay exact. ScorePct is stored separately and nothing in
    /// this type recomputes it from them.
    /// </summary>
    public decimal MarksAwarded { get; set; }
    public decimal MarksTotal { get; set; }
    public double ScorePct { get; set; }
    /// <summary>Primary photo path (a photo_blob_paths entry); null on pre-EF5 rows. Derived
    /// from SchoolSpellingResultEntity.PhotoBlobPath by the context — do not set directly.</summary>
    public string? PhotoBlobPath { get; set; }
    /// <summary>Every photo path (1..8), primary first. Set from the JSON column like the
    /// desktop's SetPhotoBlobPaths; falls back to [BlobPath] for a pre-EF5 row.</summary>
    public IReadOnlyList<string> PhotoBlobPaths { get; set; } = [];

    /// <summary>
    /// Uses the set when it has entries. Otherwise it wraps a non-empty single path, so [] with
    /// "a.jpg" gives ["a.jpg"]. It returns an empty array rather than null when neither has a
    /// photo.
    /// </summary>
    public IReadOnlyList<string> Photos =>
        PhotoBlobPaths is { Count: > 0 }
            ? PhotoBlobPaths
            : PhotoBlobPath is { Length: > 0 } single
                ? new[] { single }
                : Array.Empty<string>();
    /// <summary>Manual / Edited / OCR — the Entry origin; Source is OS-filtered on kid SELECTs.</summary>
    public SchoolSpellingEntrySource EntrySource { get; set; }
    public DateTimeOffset? AnalysedAt { get; set; }
    public string? AnalysisAppVersion { get; set; }
    public string? Notes { get; set; }
    public Guid? RecordedBy { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
