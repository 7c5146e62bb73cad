namespace AlmeBex.Core.CloudBackend.Models;

/// <summary>
/// One family-scoped catalogue row. Share, seeded-example and sync fields live on the same row, so
/// each family copy holds its own metadata apart from its source.
/// </summary>
public partial class Book
{
    /// <summary>Processing states the library assistant can filter books by.</summary>
    public const string StatusQueued = "queued";
    public const string StatusProcessing = "processing";
    public const string StatusReady = "ready";
    public const string StatusError = "error";
    public const string StatusCancelled = "cancelled";

    public Guid Id { get; set; }
    public Guid FamilyId { get; set; }

    // Core metadata — moved from Module.book_metadata verbatim
    public string Title { get; set; } = "";
    public string Author { get; set; } = "";
    /// <summary>
    /// Both arrays start empty rather than null, so a new Book can be enumerated without a null
    /// check.
    /// </summary>
    public string[] SubjectHeadingsBisac { get; set; } = Array.Empty<string>();
    public string[] SubjectTags { get; set; } = Array.Empty<string>();
    public string Summary { get; set; } = "";
    public string Isbn { get; set; } = "";
    public string Eisbn { get; set; } = "";
    public string Publisher { get; set; } = "";
    public string PublisherLocation { get; set; } = "";
    /// <summary>
    /// Kept as text; nothing here parses or validates it as a date.
    /// </summary>
    public string PublicationDate { get; set; } = "";
    public string Edition { get; set; } = "";
    public string TitleTranslated { get; set; } = "";
    public string AuthorTranslated { get; set; } = "";
    public string SummaryTranslated { get; set; } = "";
    public string PublisherTranslated { get; set; } = "";
    public string PublisherLocationTranslated { get; set; } = "";
    public string EditionTranslated { get; set; } = "";
    public string Language { get; set; } = "";
    /// <summary>
    /// Zero when not filled in; there is no separate unknown value.
    /// </summary>
    public int PageCount { get; set; }

    // Per-family reading grade — NOT in Supabase Postgres, NOT synced from Module
    public int? ReadingGrade { get; set; }

    /// <summary>
    /// HSK 3.0 band ('1'–'7', 'S', or null). Stamped by
    /// <see cref="HskBandStamper.StampBooksAsync"/> as a coarse
    /// difficulty bucket alongside <see cref="ReadingGrade"/>; `null` means
    /// "no bucket assigned" (Library-only books, or books where the
    /// classifier produced no tier and the fallback ladder bottomed out).
    ///
    /// Distinct from PCR Mandarin 3.0's 5-point Oral Chinese Proficiency score
    /// (strand rating 50–150).
    /// HSK is coarser (one band = several PCR levels) and routes the passive
    /// method picker via <see cref="AlmeBex.Core.CloudBackend.HskMethodRouter"/>.
    /// </summary>
    public string? HskBand { get; set; }

    /// <summary>
    /// HSK 3.0 complexity dimension ('a'–'e', 'u', or null). Orthogonal to
    /// <see cref="HskBand"/> — a B2-aimed group can have A1–E or U readiness.
    /// Drives the in-area chip indicator that appears next to the bucket chip
    /// when readiness is non-default.
    /// </summary>
    public string? Complexity { get; set; }

    /// <summary>
    /// A new Book starts as a family-visible Draft from Upload with content type Book. Code
    /// creating any other kind must set these four explicitly.
    /// </summary>
    public BookStatus Status { get; set; } = BookStatus.Draft;
    public BookVisibility Visibility { get; set; } = BookVisibility.Family;
    public BookSource Source { get; set; } = BookSource.Upload;
    public BookContentType ContentType { get; set; } = BookContentType.Book;
    /// <summary>
    /// IsList and IsSpellingList each match one content type; IsListLike is the broader test and
    /// defers to the ContentType extension.
    /// </summary>
    public bool IsList => ContentType == BookContentType.List;
    public bool IsSpellingList => ContentType == BookContentType.SpellingList;
    public bool IsListLike => ContentType.IsListLike();

    // Provenance
    public string? SourceFilename { get; set; }
    /// <summary>
    /// Guid.Empty until assigned; AddedAt likewise defaults to DateTimeOffset.MinValue.
    /// </summary>
    public Guid AddedBy { get; set; }
    public DateTimeOffset AddedAt { get; set; }

    /// <summary>When this row was first published to Library. Null = embryo or never
    /// approved. Set by <c>AdminRequestService.ReviewBookRequestAsync</c> on Approve.
    /// On Reject, the row is hard-deleted so the field never persists for that path.</summary>
    public DateTimeOffset? PublishedAt { get; set; }

    /// <summary>
    /// When non-null, marks this row as one of the default-example books that get
    /// seeded into every new family by <c>ExampleSeedService</c>. Equals the
    /// Library source book's <c>ExampleSourceId</c> at clone time. Null for
    /// any non-seeded book (i.e. uploaded by users, scanned, or shared).
    ///
    /// <para>Used by <c>LibrarySyncService.SyncExampleBooksAsync</c> to find
    /// per-family copies via a direct query on this column rather than a
    /// LIKE-based filter on <c>MetadataAuditLog</c> — much more robust, and
    /// the join happens at the kindling source so the seeded-example flag
    /// survives even if family metadata diverges from the source.</para>
    /// </summary>
    public Guid? ExampleSourceId { get; set; }

    /// <summary>
    /// Derived only from ExampleSourceId, so clearing that column also stops the row counting as a
    /// seeded example.
    /// </summary>
    public bool IsSeededExample => ExampleSourceId.HasValue;

    /// <summary>
    /// When non-null, this row is a teacher's share of a source book — the
    /// receiving student's library copy links back to the teacher's authored
    /// universal-legacy book via this FK. Persistent reference: the share
    /// remains through teacher softdelete, edits, archives, and re-publishes.
    ///
    /// <para>Same pattern as <see cref="ExampleSourceId"/>: a direct
    /// <c>book_id</c> column on the row (clone-time) that survives
    /// metadata divergence and gives a backlink the import-flow refresh walk
    /// uses to refresh diverged share rows. Replaced an earlier structural
    /// fingerprint match that drifted out of sync and produced zombie
    /// duplicates.</para>
    ///
    /// <para>Stays pointing at the source row's <c>book_id</c> through the
    /// source's whole lifecycle — including Archived. Receivers keep teacher's
    /// version even after teacher moves the source to their Archived bucket.</para>
    ///
    /// <para>Migration <c>V0.0.46__share_lifecycle_and_book_source_book_id.sql</c>;
    /// PG partial-unique on <c>(family_id, shared_source_book_id) WHERE
    /// deleted_at IS NULL</c> enforces "one live share per family per source".</para>
    /// </summary>
    public Guid? SharedSourceBookId { get; set; }

    /// <summary>The teacher user who created the share. Server-derived
    /// from the calling JWT in the share-authoritative handler. Used by the
    /// receiver-side import flow's refresh walk to find every share row from
    /// a single teacher when the teacher's source book changes — without having
    /// to walk every family's library and evaluate the source link per book.</summary>
    public Guid? SharedByUserId { get; set; }

    /// <summary>Denormalized snapshot of the teacher's display name (full name
    /// preferred, email/username fallback). Stamped by the share-authoritative
    /// handler so the receiver's "From teacher: X" surface needs zero extra
    /// fetch — and survives the teacher being removed from the family.</summary>
    public string? SharedByName { get; set; }

    /// <summary>When non-null, this share is personal — meant for one specific
    /// reader. The receiving library filter excludes shares whose target column
    /// is set but doesn't match the receiving user's ActingReader id, so a
    /// teacher's share for Reader A doesn't appear in Reader B's library.
    /// Null for team shares (no reader pin); receiving library shows them
    /// regardless of which reader owns it (still scoped to the receiving family).</summary>
    public Guid? SharedForReaderId { get; set; }

    /// <summary>
    /// Only SharedSourceBookId decides share status. SharedByUserId or SharedByName set on their
    /// own do not make a row a share, and DisplayTitle then shows the bare Title. Example: Title
    /// "Frog", SharedByName " Teacher " and a source id give "Frog · from Teacher".
    /// </summary>
    public bool IsSharedByTeacher => SharedSourceBookId.HasValue;

    // Files — paths reference blobs.book_files
    public string? CoverBlobPath { get; set; }
    public bool CoverIsDefault { get; set; }

    // Content integrity — SHA256, filled in by ImportService after content copy.
    // For URL imports, captured from the Z-Library ZIP. Used by the import-time
    // dedup gate (live conflict modal) and the post-import duplicate-warning.
    public string? ContentHash { get; set; }

    // Cover-image perceptual hash (hex-encoded 64-bit aHash from CoverImageProcessor.ComputeHash).
    // Filled in at Import time for hash-only imports (Library / Z-Library) and at Acquisition
    // for books that need a silent pre-import dedup check (Scan / Upload) — saving the user
    // from going through the whole import flow only to hit a conflict at the very end.
    // Exact-match query catches reposts of identical scans / covers.
    public string? CoverPHash { get; set; }

    // Metadata provenance
    public string MetadataSource { get; set; } = "";
    /// <summary>
    /// Null means no score was recorded, which is distinct from a score of 0.
    /// </summary>
    public double? MetadataConfidence { get; set; }
    public bool NeedsReview { get; set; }

    // Cloud sync ceremony — every synced entity has these
    public DateTimeOffset UpdatedAt { get; set; }
    /// <summary>
    /// Zero on a new instance; travels with UpdatedAt and DeletedAt as the sync fields.
    /// </summary>
    public int Version { get; set; }
    /// <summary>
    /// Non-null marks a soft delete and the row stays stored. Only rows with null here count toward
    /// the one-live-share-per-family rule described above.
    /// </summary>
    public DateTimeOffset? DeletedAt { get; set; }

    /// <summary>
    /// Archiving is a Status value, independent of DeletedAt. An archived row can still be live,
    /// and a soft-deleted row can still report IsArchived.
    /// </summary>
    public bool IsArchived => Status == BookStatus.Archived;

    // ── Share lifecycle ──────────────────────────────────────────────────
    // Share lifecycle with the share row keyed on the source book_id.

    /// <summary>
    /// Display title that appends the teacher's display name when this row is
    /// a share, so the layouts don't have to compose the suffix at every
    /// render site. Returns plain <see cref="Title"/> for non-share rows.
    /// </summary>
    public string DisplayTitle =>
        IsSharedByTeacher && !string.IsNullOrWhiteSpace(SharedByName)
            ? $"{Title} · from {SharedByName!.Trim()}"
            : Title;
}

/// <summary>
/// Value-equal on Kind and Name. default(BookAttribution) carries a null Name even though the type
/// is non-nullable.
/// </summary>
public readonly record struct BookAttribution(
    BookUploaderKind Kind,
    string Name);
