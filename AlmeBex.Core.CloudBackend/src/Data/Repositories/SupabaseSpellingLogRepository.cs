/*
 * Maps three Supabase Postgres tables to plain row classes, one class per table, which the
 * Supabase client's Postgrest layer reads and writes. Each class derives from BaseModel and names
 * its table with the Table attribute. Each property is bound to a column with Column or
 * PrimaryKey. The classes hold no logic and share no state, and only shape the data sent to and
 * received from the database. Nullable properties are columns that may be left empty, while
 * non-nullable strings and lists start non-null on a new instance.
 */
using System;
using System.Collections.Generic;
using Supabase;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

#region ================================ spelling sessions ================================

/// <summary>
/// One row per spelling session. WordsTotal and WordsCorrect are plain counts, and OverallMark
/// stays null until a mark is set.
/// </summary>
[Table("spelling_sessions")]
internal class SupabaseSpellingSessionRow : BaseModel
{
    /// <summary>
    /// The false argument keeps the key out of inserts, so a new row's id comes from the database
    /// rather than from this object.
    /// </summary>
    [PrimaryKey("id", false)]
    public Guid Id
    {
        get; set;
    }

    [Column("family_id")]
    public Guid FamilyId
    {
        get; set;
    }

    [Column("user_id")]
    public Guid UserId
    {
        get; set;
    }

    [Column("book_id")]
    public Guid? BookId
    {
        get; set;
    }

    /// <summary>
    /// Excluded from both inserts and updates, so the value is only read back from the table, and
    /// setting it here never changes stored data.
    /// </summary>
    [Column("book_title_snapshot", ignoreOnInsert: true, ignoreOnUpdate: true)]
    public string? BookTitleSnapshot
    {
        get; set;
    }

    [Column("section_index")]
    public int? SectionIndex
    {
        get; set;
    }

    /// <summary>
    /// Starts as an empty string rather than null, so a new row sends an empty string if Mode is
    /// never assigned.
    /// </summary>
    [Column("mode")]
    public string Mode
    {
        get; set;
    } = string.Empty;

    [Column("started_at")]
    public DateTimeOffset StartedAt
    {
        get; set;
    }

    [Column("completed_at")]
    public DateTimeOffset? CompletedAt
    {
        get; set;
    }

    [Column("overall_mark")]
    public double? OverallMark
    {
        get; set;
    }

    [Column("words_total")]
    public int WordsTotal
    {
        get; set;
    }

    [Column("words_correct")]
    public int WordsCorrect
    {
        get; set;
    }

    [Column("needs_photo")]
    public bool NeedsPhoto
    {
        get; set;
    }

    /// <summary>
    /// Starts as an empty list, so a new session writes an empty list instead of null when no sheet
    /// paths are added.
    /// </summary>
    [Column("sheet_paths")]
    public List<string> SheetPaths
    {
        get; set;
    } = new();

    [Column("analysis_app_version")]
    public string? AnalysisAppVersion
    {
        get; set;
    }

    [Column("analysed_at")]
    public DateTimeOffset? AnalysedAt
    {
        get; set;
    }

    /// <summary>
    /// Like BookTitleSnapshot, never written by the client, so the stored value comes from the
    /// table side.
    /// </summary>
    [Column("created_at", ignoreOnInsert: true, ignoreOnUpdate: true)]
    public DateTimeOffset CreatedAt
    {
        get; set;
    }
}

#endregion

#region ================================ spelling submissions ================================

/// <summary>
/// One row per submitted word, holding the stored file paths, the crop rectangle, the marking
/// results and the timings.
/// </summary>
[Table("spelling_submissions")]
internal class SupabaseSpellingSubmissionRow : BaseModel
{
    [PrimaryKey("id", false)]
    public Guid Id
    {
        get; set;
    }

    [Column("session_id")]
    public Guid SessionId
    {
        get; set;
    }

    [Column("word_text")]
    public string WordText
    {
        get; set;
    } = string.Empty;

    [Column("kind")]
    public string Kind
    {
        get; set;
    } = string.Empty;

    [Column("blob_path")]
    public string? BlobPath
    {
        get; set;
    }

    [Column("crop_blob_path")]
    public string? CropBlobPath
    {
        get; set;
    }

    [Column("original_blob_path")]
    public string? OriginalBlobPath
    {
        get; set;
    }

    /// <summary>
    /// The four crop values are separate nullable columns, so each can be null on its own, and
    /// nothing here requires them to be set together.
    /// </summary>
    [Column("crop_x")]
    public double? CropX
    {
        get; set;
    }

    [Column("crop_y")]
    public double? CropY
    {
        get; set;
    }

    [Column("crop_w")]
    public double? CropW
    {
        get; set;
    }

    [Column("crop_h")]
    public double? CropH
    {
        get; set;
    }

    [Column("crop_is_manual")]
    public bool CropIsManual
    {
        get; set;
    }

    /// <summary>
    /// Nullable, so a submission can be stored before a verdict exists, and false and null are
    /// different states.
    /// </summary>
    [Column("is_correct")]
    public bool? IsCorrect
    {
        get; set;
    }

    [Column("correctness_mark")]
    public double? CorrectnessMark
    {
        get; set;
    }

    [Column("transcription")]
    public string? Transcription
    {
        get; set;
    }

    [Column("penmanship_notes")]
    public string? PenmanshipNotes
    {
        get; set;
    }

    [Column("component_feedback")]
    public string? ComponentFeedback
    {
        get; set;
    }

    [Column("suggestions")]
    public string? Suggestions
    {
        get; set;
    }

    [Column("feedback")]
    public string? Feedback
    {
        get; set;
    }

    [Column("confidence")]
    public string? Confidence
    {
        get; set;
    }

    [Column("needs_parent_review")]
    public bool NeedsParentReview
    {
        get; set;
    }

    /// <summary>
    /// Kept apart from CorrectnessMark, so setting an override leaves the original mark as it was.
    /// </summary>
    [Column("parent_override_mark")]
    public double? ParentOverrideMark
    {
        get; set;
    }

    [Column("duration_ms")]
    public int? DurationMs
    {
        get; set;
    }

    /// <summary>
    /// DurationMs and both speech bounds are nullable ints, so any of them may be absent from a
    /// row.
    /// </summary>
    [Column("speech_start_ms")]
    public int? SpeechStartMs
    {
        get; set;
    }

    [Column("speech_end_ms")]
    public int? SpeechEndMs
    {
        get; set;
    }

    [Column("created_at", ignoreOnInsert: true, ignoreOnUpdate: true)]
    public DateTimeOffset CreatedAt
    {
        get; set;
    }
}

#endregion

#region ================================ spelling section cadence ================================

/// <summary>
/// Records how many times a mode was done and when it was last done, with rows keyed on BookId
/// alone.
/// </summary>
[Table("spelling_section_cadence")]
internal class SupabaseSpellingSectionCadenceRow : BaseModel
{
    [PrimaryKey("book_id", false)]
    public Guid BookId
    {
        get; set;
    }

    [Column("section_index")]
    public int? SectionIndex
    {
        get; set;
    }

    [Column("user_id")]
    public Guid UserId
    {
        get; set;
    }

    [Column("mode")]
    public string Mode
    {
        get; set;
    } = string.Empty;

    [Column("times_done")]
    public int TimesDone
    {
        get; set;
    }

    [Column("last_done_at")]
    public DateTimeOffset? LastDoneAt
    {
        get; set;
    }

    [Column("family_id")]
    public Guid FamilyId
    {
        get; set;
    }
}

#endregion
