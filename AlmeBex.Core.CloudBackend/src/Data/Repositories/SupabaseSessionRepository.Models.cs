/*
 * Declares the Postgrest row models for the reading_sessions, analyses and reading_report_views
 * tables. Each class derives from BaseModel and binds its properties to columns through
 * attributes, so the Supabase client can turn them into insert and update payloads and fill them
 * from query results. Sessions and analyses share one key: analyses uses session_id as its primary
 * key, so each session can have at most one analysis row.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using Supabase.Realtime;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

// ---------------------------------------------------------------------------
// Local row types for each table
// ---------------------------------------------------------------------------

[Table("reading_sessions")]
internal class SupabaseSessionRow : BaseModel
{
    /// <summary>
    /// shouldInsert is false, so the id is left out of inserts and comes from the database.
    /// </summary>
    [PrimaryKey("id", shouldInsert: false)]
    public Guid Id { get; set; }

    [Column("user_id")]
    public Guid UserId { get; set; }

    [Column("book_id")]
    public Guid? BookId { get; set; }

    [Column("started_at")]
    public DateTimeOffset StartedAt { get; set; }

    [Column("ended_at")]
    public DateTimeOffset? EndedAt { get; set; }

    /// <summary>
    /// Mode and Status are enum-typed, so what reaches the column depends on how the client
    /// serializes these enums.
    /// </summary>
    [Column("mode")]
    public SessionMode Mode { get; set; }

    [Column("status")]
    public SessionStatus Status { get; set; }

    [Column("device_name")]
    public string? DeviceName { get; set; }

    [Column("app_version")]
    public string? AppVersion { get; set; }

    [Column("remark")]
    public string? Remark { get; set; }

    [Column("recording_blob_path")]
    public string? RecordingBlobPath { get; set; }

    [Column("original_recording_blob_path")]
    public string? OriginalRecordingBlobPath { get; set; }

    [Column("capture_id")]
    public Guid? CaptureId { get; set; }

    [Column("capture_kind")]
    public string? CaptureKind { get; set; }

    [Column("echo_unit")]
    public string? EchoUnit { get; set; }

    /// <summary>
    /// Ignored on both insert and update, so this model only ever reads the column and never writes
    /// it.
    /// </summary>
    [Column("book_title_snapshot", ignoreOnInsert: true, ignoreOnUpdate: true)]
    public string? BookTitleSnapshot { get; set; }

    [Column("updated_at")]
    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>
/// Holds the scoring result for one session, keyed by that session's id rather than an id of its
/// own.
/// </summary>
[Table("analyses")]
internal class SupabaseAnalysisRow : BaseModel
{
    /// <summary>
    /// The primary key is session_id, the same value as SupabaseSessionRow.Id.
    /// </summary>
    [PrimaryKey("session_id", false)]
    public Guid SessionId { get; set; }

    [Column("overall_score_pct")]
    public double OverallScorePct { get; set; }

    [Column("words_expected")]
    public int WordsExpected { get; set; }

    [Column("words_correct")]
    public int WordsCorrect { get; set; }

    [Column("words_missed")]
    public int WordsMissed { get; set; }

    [Column("words_substituted")]
    public int WordsSubstituted { get; set; }

    [Column("words_inserted")]
    public int WordsInserted { get; set; }

    /// <summary>
    /// The JSON columns are held as strings and go through RawJsonStringConverter whenever
    /// System.Text.Json serializes or deserializes this model.
    /// </summary>
    [Column("transcript_json")]
    [JsonConverter(typeof(AlmeBex.Core.CloudBackend.Models.RawJsonStringConverter))]
    public string? TranscriptJson { get; set; }

    [Column("alignment_json")]
    [JsonConverter(typeof(AlmeBex.Core.CloudBackend.Models.RawJsonStringConverter))]
    public string? AlignmentJson { get; set; }

    [Column("generated_at")]
    public DateTimeOffset GeneratedAt { get; set; }

    [Column("analysis_app_version")]
    public string? AnalysisAppVersion { get; set; }

    /// <summary>
    /// Both partial-word counts are nullable, so rows may carry neither of them.
    /// </summary>
    [Column("partial_words_attempted")]
    public int? PartialWordsAttempted { get; set; }

    [Column("partial_words_total")]
    public int? PartialWordsTotal { get; set; }

    [Column("reference_scope")]
    public string? ReferenceScope { get; set; }
}

/// <summary>One opening of a reader's reading report for a book.</summary>
[Table("reading_report_views")]
internal class SupabaseReportViewRow : BaseModel
{
    /// <summary>
    /// As with the other generated keys, shouldInsert is false, so id is omitted from inserts.
    /// </summary>
    [PrimaryKey("id", false)]
    public long Id { get; set; }

    [Column("reader_id")]
    public Guid ReaderId { get; set; }

    [Column("book_id")]
    public Guid BookId { get; set; }

    /// <summary>
    /// Nullable, so a view can be recorded without an identified viewer.
    /// </summary>
    [Column("viewed_by")]
    public Guid? ViewedBy { get; set; }

    [Column("viewed_at")]
    public DateTimeOffset ViewedAt { get; set; }
}
