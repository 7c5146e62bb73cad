/*
 * Maps one row of the reading_mark_overrides table onto a Postgrest model: a manual change, for
 * one reference position of a reading session, to the type a word was marked with, with an
 * optional reason and the name of whoever made it.
 */
using System.Text.Json.Serialization;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using AlmeBex.Core.CloudBackend.Auth;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

// ---------------------------------------------------------------------------
// Row type for reading_mark_overrides
// ---------------------------------------------------------------------------

[Table("reading_mark_overrides")]
internal class SupabaseMarkOverrideRow : BaseModel
{
    /// <summary>
    /// shouldInsert is false, so inserts leave id out and the database assigns it; the value is
    /// only known from a row read back.
    /// </summary>
    [PrimaryKey("id", false)]
    public long Id { get; set; }

    [Column("session_id")]
    public Guid SessionId { get; set; }

    [Column("reference_index")]
    public int ReferenceIndex { get; set; }

    [Column("corrected_type")]
    public string CorrectedType { get; set; } = null!;

    /// <summary>
    /// Flags the row as a revert; CorrectedType is declared non-nullable either way, so it still
    /// needs a value.
    /// </summary>
    [Column("is_revert")]
    public bool IsRevert { get; set; }

    [Column("reason")]
    public string? Reason { get; set; }

    [Column("overridden_by_name")]
    public string? OverriddenByName { get; set; }

    [Column("created_at")]
    public DateTimeOffset CreatedAt { get; set; }
}
