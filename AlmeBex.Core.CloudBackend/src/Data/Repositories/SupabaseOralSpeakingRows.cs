/*
 * Maps four Postgrest tables onto row classes that the Supabase client can read and write. Each
 * class derives from BaseModel, and its attributes name the table and the column behind each
 * property. The session row has a single key, id, which inserts leave out. The other three rows
 * use two-part keys whose parts the caller must set before inserting. Turn, feedback and override
 * rows each carry a SessionId Guid alongside their own second key part.
 */
using System;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// One row per oral session. Nullable properties such as the book, page, video and completion
/// fields map to columns that can come back empty.
/// </summary>
[Table("oral_sessions")]
internal class SupabaseOralSessionRow : BaseModel
{
    /// <summary>
    /// Because shouldInsert is false, Id is left out of insert payloads, so a new row's default
    /// Guid.Empty is never written.
    /// </summary>
    [PrimaryKey("id", shouldInsert: false)]
    public Guid Id { get; set; }

    [Column("user_id")]
    public Guid UserId { get; set; }

    [Column("family_id")]
    public Guid FamilyId { get; set; }

    [Column("book_id")]
    public Guid? BookId { get; set; }

    [Column("book_title_snapshot")]
    public string? BookTitleSnapshot { get; set; }

    [Column("page_number")]
    public int? PageNumber { get; set; }

    /// <summary>
    /// Non-nullable strings start as empty, so a row built locally never holds null here before it
    /// is filled.
    /// </summary>
    [Column("language")]
    public string Language { get; set; } = string.Empty;

    [Column("rung")]
    public short Rung { get; set; }

    [Column("stimulus_kind")]
    public string? StimulusKind { get; set; }

    [Column("level_label")]
    public string? LevelLabel { get; set; }

    [Column("gloss_language")]
    public string? GlossLanguage { get; set; }

    [Column("conversation_id")]
    public string? ConversationId { get; set; }

    [Column("reading_session_id")]
    public Guid? ReadingSessionId { get; set; }

    [Column("video_clip_id")]
    public Guid? VideoClipId { get; set; }

    [Column("video_title_snapshot")]
    public string? VideoTitleSnapshot { get; set; }

    [Column("started_at")]
    public DateTimeOffset StartedAt { get; set; }

    [Column("completed_at")]
    public DateTimeOffset? CompletedAt { get; set; }

    [Column("is_embargoed")]
    public bool IsEmbargoed { get; set; }
}

/// <summary>
/// Keyed by session_id plus turn_index. Both parts are sent on insert, so the caller must set them,
/// and a repeated pair addresses the same row.
/// </summary>
[Table("oral_session_turns")]
internal class SupabaseOralTurnRow : BaseModel
{
    [PrimaryKey("session_id", shouldInsert: true)]
    public Guid SessionId { get; set; }

    [PrimaryKey("turn_index", shouldInsert: true)]
    public int TurnIndex { get; set; }

    [Column("speaker")]
    public string Speaker { get; set; } = string.Empty;

    [Column("text")]
    public string Text { get; set; } = string.Empty;

    [Column("english")]
    public string? English { get; set; }

    [Column("gloss")]
    public string? Gloss { get; set; }

    [Column("audio_path")]
    public string? AudioPath { get; set; }

    [Column("asr_route")]
    public string? AsrRoute { get; set; }

    [Column("duration_ms")]
    public int? DurationMs { get; set; }

    [Column("replays")]
    public int Replays { get; set; }

    [Column("slower_used")]
    public bool SlowerUsed { get; set; }

    [Column("english_used")]
    public bool EnglishUsed { get; set; }

    [Column("created_at")]
    public DateTimeOffset CreatedAt { get; set; }
}

/// <summary>
/// The attributes treat session_id plus area as the key, giving one band and one evidence text per
/// area for each session id.
/// </summary>
[Table("oral_feedback")]
internal class SupabaseOralFeedbackRow : BaseModel
{
    [PrimaryKey("session_id", shouldInsert: true)]
    public Guid SessionId { get; set; }

    [PrimaryKey("area", shouldInsert: true)]
    public string Area { get; set; } = string.Empty;

    [Column("band")]
    public string Band { get; set; } = string.Empty;

    [Column("evidence")]
    public string Evidence { get; set; } = string.Empty;
}

/// <summary>
/// Uses the same key pair as the feedback rows and adds OverriddenByName, which records who set the
/// band.
/// </summary>
[Table("oral_feedback_overrides")]
internal class SupabaseOralFeedbackOverrideRow : BaseModel
{
    [PrimaryKey("session_id", shouldInsert: true)]
    public Guid SessionId { get; set; }

    [PrimaryKey("area", shouldInsert: true)]
    public string Area { get; set; } = string.Empty;

    [Column("band")]
    public string Band { get; set; } = string.Empty;

    [Column("overridden_by_name")]
    public string OverriddenByName { get; set; } = string.Empty;
}
