using System;
using System.Collections.Generic;
using Supabase.Postgrest.Attributes;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// <c>books</c> row shape for Supabase. Each property maps to the SQL
/// column of the same name, so Postgrest's <c>Insert</c>/<c>Update</c>/<c>Upsert</c>
/// helpers can be used without per-call dictionaries.
/// </summary>
[Supabase.Postgrest.Attributes.Table("books")]
internal class SupabaseBookRow : Supabase.Postgrest.Models.BaseModel
{
    /// <summary>
    /// With shouldInsert set to false, Id is left out of insert payloads, so the Guid.Empty that a
    /// row built by FromDraft carries is not sent.
    /// </summary>
    [PrimaryKey("id", shouldInsert: false)] public Guid Id { get; set; }
    /// <summary>The row's numeric id, which Realtime change events carry.</summary>
    [Column("pg_id", ignoreOnInsert: true, ignoreOnUpdate: true)] public long PostgresId { get; set; }
    [Column("family_id")] public Guid FamilyId { get; set; }
    [Column("title")] public string? Title { get; set; }
    [Column("author")] public string? Author { get; set; }
    [Column("subject_headings_bisac")] public List<string>? SubjectHeadingsBisac { get; set; }
    [Column("subject_tags")] public List<string>? SubjectTags { get; set; }
    [Column("summary")] public string? Summary { get; set; }
    [Column("isbn")] public string? Isbn { get; set; }
    [Column("eisbn")] public string? Eisbn { get; set; }
    [Column("publisher")] public string? Publisher { get; set; }
    [Column("publisher_location")] public string? PublisherLocation { get; set; }
    [Column("publication_date")] public string? PublicationDate { get; set; }
    [Column("edition")] public string? Edition { get; set; }
    [Column("title_translated")] public string? TitleTranslated { get; set; }
    [Column("author_translated")] public string? AuthorTranslated { get; set; }
    [Column("summary_translated")] public string? SummaryTranslated { get; set; }
    [Column("publisher_translated")] public string? PublisherTranslated { get; set; }
    [Column("publisher_location_translated")] public string? PublisherLocationTranslated { get; set; }
    [Column("edition_translated")] public string? EditionTranslated { get; set; }
    [Column("language")] public string? Language { get; set; }
    /// <summary>
    /// Unlike ReadingGrade and TotalPagesInFile, this is not nullable in C#, and a row built by
    /// FromDraft leaves it at 0.
    /// </summary>
    [Column("page_count")] public int PageCount { get; set; }
    [Column("reading_grade")] public int? ReadingGrade { get; set; }
    [Column("hsk_band")] public string? HskBand { get; set; }
    [Column("complexity")] public string? Complexity { get; set; }
    [Column("status")] public BookStatus Status { get; set; }
    [Column("visibility")] public BookVisibility Visibility { get; set; }
    [Column("source")] public BookSource? Source { get; set; }
    [Column("content_type")] public BookContentType ContentType { get; set; }
    [Column("source_filename")] public string? SourceFilename { get; set; }
    [Column("added_by")] public Guid AddedBy { get; set; }
    [Column("added_at")] public DateTimeOffset AddedAt { get; set; }
    [Column("published_at")] public DateTimeOffset? PublishedAt { get; set; }
    [Column("cover_blob_path")] public string? CoverBlobPath { get; set; }
    [Column("cover_is_default")] public bool CoverIsDefault { get; set; }
    [Column("content_hash")] public string? ContentHash { get; set; }
    [Column("cover_phash")] public string? CoverPHash { get; set; }
    [Column("metadata_source")] public string? MetadataSource { get; set; }
    [Column("metadata_confidence")] public double? MetadataConfidence { get; set; }
    [Column("needs_review")] public bool NeedsReview { get; set; }
    [Column("updated_at")] public DateTimeOffset UpdatedAt { get; set; }
    [Column("version")] public int Version { get; set; }
    [Column("deleted_at")] public DateTimeOffset? DeletedAt { get; set; }

    // Sharing columns.
    [Column("example_source_id")] public Guid? ExampleSourceId { get; set; }
    /// <summary>
    /// The sharing ids and SharedByName pass to Book unchanged, nulls included.
    /// </summary>
    [Column("shared_source_book_id")] public Guid? SharedSourceBookId { get; set; }
    [Column("shared_by_user_id")] public Guid? SharedByUserId { get; set; }
    [Column("shared_by_name")] public string? SharedByName { get; set; }
    [Column("shared_for_reader_id")] public Guid? SharedForReaderId { get; set; }

    // Import-time file facts, patched through BookMetadataPatch.
    [Column("looks_like_isbn")] public string? LooksLikeIsbn { get; set; }
    [Column("isbn_lookup_vetoed")] public bool IsbnLookupVetoed { get; set; }
    [Column("looks_like_restricted")] public bool LooksLikeRestricted { get; set; }
    [Column("extension")] public string? Extension { get; set; }
    [Column("total_pages_in_file")] public int? TotalPagesInFile { get; set; }

    /// <summary>A new Draft row from the draft's fields; the database assigns Id and stamps.</summary>
    internal static SupabaseBookRow FromDraft(NewBookDraft draft)
    {
        // Reading the clock once gives AddedAt and UpdatedAt the same instant on a new row.
        var now = DateTimeOffset.UtcNow;
        // Only the listed fields are set here. Status and Visibility are fixed as Draft and Family
        // rather than taken from the draft. Every other property keeps its C# default: PageCount
        // 0, false flags, and null lists and text.
        return new()
        {
            FamilyId = draft.FamilyId,
            AddedBy = draft.AddedBy,
            Title = draft.Title,
            Author = draft.Author,
            ContentType = draft.ContentType,
            Source = draft.Source,
            Status = BookStatus.Draft,
            Visibility = BookVisibility.Family,
            ContentHash = draft.ContentHash,
            CoverPHash = draft.CoverPHash,
            Language = draft.Language,
            AddedAt = now,
            UpdatedAt = now,
            Version = 1,
        };
    }

    /// <summary>
    /// Most text columns become "" when null, so Title, Author, Summary, Language, MetadataSource
    /// and the translated fields are never null on the Book. HskBand, Complexity, SourceFilename,
    /// CoverBlobPath, ContentHash and CoverPHash stay nullable and pass through as read.
    /// Non-nullable numbers, flags and dates are copied unchanged.
    /// </summary>
    internal Book ToDomain() => new()
    {
        Id = Id,
        FamilyId = FamilyId,
        Title = Title ?? "",
        Author = Author ?? "",
        SubjectHeadingsBisac = SubjectHeadingsBisac?.ToArray() ?? [],
        SubjectTags = SubjectTags?.ToArray() ?? [],
        Summary = Summary ?? "",
        Isbn = Isbn ?? "",
        Eisbn = Eisbn ?? "",
        Publisher = Publisher ?? "",
        PublisherLocation = PublisherLocation ?? "",
        PublicationDate = PublicationDate ?? "",
        Edition = Edition ?? "",
        TitleTranslated = TitleTranslated ?? "",
        AuthorTranslated = AuthorTranslated ?? "",
        SummaryTranslated = SummaryTranslated ?? "",
        PublisherTranslated = PublisherTranslated ?? "",
        PublisherLocationTranslated = PublisherLocationTranslated ?? "",
        EditionTranslated = EditionTranslated ?? "",
        Language = Language ?? "",
        PageCount = PageCount,
        ReadingGrade = ReadingGrade,
        HskBand = HskBand,
        Complexity = Complexity,
        Status = Status,
        Visibility = Visibility,
        Source = Source ?? BookSource.Upload,
        ContentType = ContentType,
        SourceFilename = SourceFilename,
        AddedBy = AddedBy,
        AddedAt = AddedAt,
        PublishedAt = PublishedAt,
        CoverBlobPath = CoverBlobPath,
        CoverIsDefault = CoverIsDefault,
        ContentHash = ContentHash,
        CoverPHash = CoverPHash,
        MetadataSource = MetadataSource ?? "",
        MetadataConfidence = MetadataConfidence,
        NeedsReview = NeedsReview,
        UpdatedAt = UpdatedAt,
        Version = Version,
        DeletedAt = DeletedAt,
        ExampleSourceId = ExampleSourceId,
        SharedSourceBookId = SharedSourceBookId,
        SharedByUserId = SharedByUserId,
        SharedByName = SharedByName,
        SharedForReaderId = SharedForReaderId,
    };
}
