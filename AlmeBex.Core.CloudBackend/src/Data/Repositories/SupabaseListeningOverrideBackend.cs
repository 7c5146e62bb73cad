/*
 * Maps two Postgrest tables for listening comprehension. One holds a row per question asked in a
 * session, and the other a row per correction of whether an answer counts as right. Neither class
 * declares a primary key. Both carry a session id and a question index, which is how an override
 * lines up with the check it corrects.
 */
using System;
using System.Collections.Generic;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

[Table("listening_comprehension_checks")]
internal class SupabaseListeningCheckRow : BaseModel
{
    [Column("session_id", ignoreOnInsert: false, ignoreOnUpdate: false)]
    public Guid SessionId
    {
        get; set;
    }

    [Column("question_index", ignoreOnInsert: false, ignoreOnUpdate: false)]
    public int QuestionIndex
    {
        get; set;
    }

    [Column("prompt", ignoreOnInsert: false, ignoreOnUpdate: false)]
    public string Prompt
    {
        get; set;
    } = default!;

    /// <summary>
    /// CorrectIndex and SelectedIndex are positions in this list; SelectedIndex is nullable while
    /// CorrectIndex is not. The list defaults to empty, so a row built without options sends an
    /// empty list.
    /// </summary>
    [Column("options", ignoreOnInsert: false, ignoreOnUpdate: false)]
    public List<string> Options
    {
        get; set;
    } = [];

    [Column("correct_index", ignoreOnInsert: false, ignoreOnUpdate: false)]
    public int CorrectIndex
    {
        get; set;
    }

    [Column("selected_index", ignoreOnInsert: false, ignoreOnUpdate: false)]
    public int? SelectedIndex
    {
        get; set;
    }

    [Column("skill", ignoreOnInsert: false, ignoreOnUpdate: false)]
    public string? Skill
    {
        get; set;
    }

    /// <summary>
    /// Never sent on insert or update, so its value is filled only when a row is read back from the
    /// table.
    /// </summary>
    [Column("is_correct", ignoreOnInsert: true, ignoreOnUpdate: true)]
    public bool IsCorrect
    {
        get; set;
    }

    [Column("created_at", ignoreOnInsert: true, ignoreOnUpdate: true)]
    public DateTimeOffset CreatedAt
    {
        get; set;
    }
}

[Table("listening_answer_overrides")]
internal class SupabaseListeningOverrideRow : BaseModel
{
    [Column("session_id", ignoreOnInsert: false, ignoreOnUpdate: false)]
    public Guid SessionId
    {
        get; set;
    }

    [Column("question_index", ignoreOnInsert: false, ignoreOnUpdate: false)]
    public int QuestionIndex
    {
        get; set;
    }

    [Column("corrected_correct", ignoreOnInsert: false, ignoreOnUpdate: false)]
    public bool CorrectedCorrect
    {
        get; set;
    }

    [Column("overridden_by_name", ignoreOnInsert: false, ignoreOnUpdate: false)]
    public string? OverriddenByName
    {
        get; set;
    }

    [Column("created_at", ignoreOnInsert: false, ignoreOnUpdate: false)]
    public DateTimeOffset CreatedAt
    {
        get; set;
    }
}
