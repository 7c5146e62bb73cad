namespace AlmeBex.Core.CloudBackend.Models;

/// <summary>
/// Proposal row for a reader-submitted edit on a page. Rows are approved or
/// rejected by a reviewer.
/// </summary>
public class PageEditRequest
{
    public Guid Id { get; set; }
    public Guid PageId { get; set; }
    public Guid SuggestedBy { get; set; }
    public DateTimeOffset SuggestedAt { get; set; }
    public string? ProposedText { get; set; }
    public string? Reason { get; set; }
    /// <summary>
    /// New requests start as Pending without the caller setting a status.
    /// </summary>
    public EditRequestStatus Status { get; set; } = EditRequestStatus.Pending;
    /// <summary>
    /// Nullable so a row can exist before any review has happened.
    /// </summary>
    public Guid? ReviewedBy { get; set; }
    public DateTimeOffset? ReviewedAt { get; set; }
    public string? ReviewerNote { get; set; }
}
