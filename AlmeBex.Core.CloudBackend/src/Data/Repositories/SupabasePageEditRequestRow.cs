/*
 * Maps one row of the page_edit_requests table for the Postgrest client: a proposed replacement
 * text for a page, who suggested it and when, its status, and the review outcome.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

[Table("page_edit_requests")]
internal class SupabasePageEditRequestRow : BaseModel
{
    [PrimaryKey("id", false)]
    public Guid Id { get; set; }

    [Column("page_id")]
    public Guid PageId { get; set; }

    [Column("suggested_by")]
    public Guid SuggestedBy { get; set; }

    [Column("suggested_at")]
    public DateTimeOffset SuggestedAt { get; set; }

    [Column("proposed_text")]
    public string ProposedText { get; set; } = string.Empty;

    [Column("reason")]
    public string? Reason { get; set; }

    [Column("status")]
    public EditRequestStatus Status { get; set; }

    /// <summary>
    /// The three review columns are nullable, so a row can be read and written before any review
    /// has been recorded.
    /// </summary>
    [Column("reviewed_by")]
    public Guid? ReviewedBy { get; set; }

    [Column("reviewed_at")]
    public DateTimeOffset? ReviewedAt { get; set; }

    [Column("reviewer_note")]
    public string? ReviewerNote { get; set; }
}
