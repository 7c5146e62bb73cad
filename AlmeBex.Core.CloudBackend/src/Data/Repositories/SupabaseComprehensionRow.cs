/*
 * Maps one row of the reading_comprehension_checks table onto a Postgrest model, so the Supabase
 * client can read and write a multiple-choice question for a reading session, with its options,
 * its correct answer and the option the reader picked.
 */
using System.Text.Json.Serialization;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using AlmeBex.Core.CloudBackend.Auth;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

// ---------------------------------------------------------------------------
// Row type for reading_comprehension_checks
// ---------------------------------------------------------------------------

[Table("reading_comprehension_checks")]
internal class SupabaseComprehensionRow : BaseModel
{
    [Column("session_id")]
    public Guid SessionId { get; set; }

    [Column("question_index")]
    public int QuestionIndex { get; set; }

    [Column("prompt")]
    public string Prompt { get; set; } = null!;

    /// <summary>
    /// CorrectIndex and SelectedIndex are positions in this list, counted from zero.
    /// </summary>
    [Column("options")]
    public List<string> Options { get; set; } = null!;

    [Column("correct_index")]
    public int CorrectIndex { get; set; }

    /// <summary>
    /// Nullable, unlike CorrectIndex, so the column can hold no selection at all.
    /// </summary>
    [Column("selected_index")]
    public int? SelectedIndex { get; set; }

    [Column("skill")]
    public string Skill { get; set; } = null!;
}
