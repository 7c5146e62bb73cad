/*
 * Maps one row of the listening_sessions table for the Supabase Postgrest client. The caller mints
 * the id and sends it. Every column is sent on both insert and update, so a save writes the whole
 * session as the object holds it. The book, page, language, passage, grade and voice fields are
 * nullable and are written as null when unset.
 */
using System;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

[Table("listening_sessions")]
internal class SupabaseListeningSessionRow : BaseModel
{
    /// <summary>
    /// The client-minted id, sent with the row so a second save updates it.
    /// </summary>
    [PrimaryKey("id", true)]
    public Guid Id
    {
        get; set;
    }

    [Column("user_id", ignoreOnInsert: false, ignoreOnUpdate: false)]
    public Guid UserId
    {
        get; set;
    }

    [Column("family_id", ignoreOnInsert: false, ignoreOnUpdate: false)]
    public Guid FamilyId
    {
        get; set;
    }

    [Column("book_id", ignoreOnInsert: false, ignoreOnUpdate: false)]
    public Guid? BookId
    {
        get; set;
    }

    [Column("book_title_snapshot", ignoreOnInsert: false, ignoreOnUpdate: false)]
    public string? BookTitleSnapshot
    {
        get; set;
    }

    [Column("page_number", ignoreOnInsert: false, ignoreOnUpdate: false)]
    public int? PageNumber
    {
        get; set;
    }

    [Column("language", ignoreOnInsert: false, ignoreOnUpdate: false)]
    public string? Language
    {
        get; set;
    }

    [Column("question_language", ignoreOnInsert: false, ignoreOnUpdate: false)]
    public string? QuestionLanguage
    {
        get; set;
    }

    [Column("passage_text", ignoreOnInsert: false, ignoreOnUpdate: false)]
    public string? PassageText
    {
        get; set;
    }

    [Column("reading_grade", ignoreOnInsert: false, ignoreOnUpdate: false)]
    public int? ReadingGrade
    {
        get; set;
    }

    [Column("voice_kind", ignoreOnInsert: false, ignoreOnUpdate: false)]
    public string? VoiceKind
    {
        get; set;
    }

    [Column("voice_id", ignoreOnInsert: false, ignoreOnUpdate: false)]
    public string? VoiceId
    {
        get; set;
    }

    /// <summary>
    /// Not nullable, so a fresh row sends 0 plays, and Scored as false, until they are set.
    /// </summary>
    [Column("plays_used", ignoreOnInsert: false, ignoreOnUpdate: false)]
    public int PlaysUsed
    {
        get; set;
    }

    [Column("scored", ignoreOnInsert: false, ignoreOnUpdate: false)]
    public bool Scored
    {
        get; set;
    }

    /// <summary>
    /// Sent as given, so an unset StartedAt goes out as DateTimeOffset's default rather than null.
    /// CompletedAt stays null until it is filled.
    /// </summary>
    [Column("started_at", ignoreOnInsert: false, ignoreOnUpdate: false)]
    public DateTimeOffset StartedAt
    {
        get; set;
    }

    [Column("completed_at", ignoreOnInsert: false, ignoreOnUpdate: false)]
    public DateTimeOffset? CompletedAt
    {
        get; set;
    }
}
