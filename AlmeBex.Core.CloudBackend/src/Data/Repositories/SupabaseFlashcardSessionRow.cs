/*
 * Maps each column of flashcard_sessions to a property for the Postgrest client.
 * SupabaseFlashcardSessionRepository.RecordAsync fills one of these to insert a row, and
 * QueryAsync reads them back into FlashcardSession. Nullable properties mirror the optional
 * arguments of RecordAsync, which stores null when no value is given.
 */
using System.Text.Json.Serialization;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>Supabase public.flashcard_sessions row.</summary>
[Table("flashcard_sessions")]
internal class SupabaseFlashcardSessionRow : BaseModel
{
    /// <summary>
    /// The true flag makes the client send Id on insert, which lets RecordAsync supply its own
    /// Guid.NewGuid() and return it.
    /// </summary>
    [PrimaryKey("id", true)]
    public Guid Id { get; set; }

    [Column("family_id")]
    public Guid FamilyId { get; set; }

    [Column("user_id")]
    public Guid UserId { get; set; }

    /// <summary>
    /// Nullable here, although RecordAsync always sets it, so QueryAsync can read rows whose
    /// book_id is null.
    /// </summary>
    [Column("book_id")]
    public Guid? BookId { get; set; }

    /// <summary>
    /// RecordAsync never sets this column. QueryAsync turns blank values into null and trims the
    /// rest.
    /// </summary>
    [Column("book_title_snapshot")]
    public string? BookTitleSnapshot { get; set; }

    [Column("cards_total")]
    public int CardsTotal { get; set; }

    [Column("cards_seen")]
    public int CardsSeen { get; set; }

    [Column("completed")]
    public bool Completed { get; set; }

    [Column("duration_ms")]
    public int? DurationMs { get; set; }

    [Column("active_ms")]
    public int? ActiveMs { get; set; }

    [Column("section_index")]
    public int? SectionIndex { get; set; }

    [Column("app_version")]
    public string? AppVersion { get; set; }

    /// <summary>
    /// Holds the details JSON as a string. RecordAsync writes "[]" when the caller passes null.
    /// </summary>
    [JsonConverter(typeof(RawJsonStringConverter))]
    [Column("details")]
    public string? DetailsJson { get; set; }

    [Column("recording_blob_path")]
    public string? RecordingBlobPath { get; set; }

    [Column("spoken_total")]
    public int? SpokenTotal { get; set; }

    [Column("spoken_correct")]
    public int? SpokenCorrect { get; set; }

    /// <summary>
    /// Stored on a 0–100 percentage scale. QueryAsync divides by 100 to get AccuracyRatio.
    /// </summary>
    [Column("accuracy_pct")]
    public double? AccuracyPct { get; set; }

    /// <summary>
    /// Set by RecordAsync to the UTC time of the call, and used by QueryAsync for ordering.
    /// </summary>
    [Column("started_at")]
    public DateTimeOffset StartedAt { get; set; }
}
