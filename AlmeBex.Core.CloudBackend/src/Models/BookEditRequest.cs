/*
 * Holds one suggested edit to a book: proposed field values as a JSON string, the suggester's
 * reason, and the review outcome.
 */
namespace AlmeBex.Core.CloudBackend.Models;

public class BookEditRequest
{
    public Guid Id { get; set; }
    public Guid BookId { get; set; }
    public Guid SuggestedBy { get; set; }
    public DateTimeOffset SuggestedAt { get; set; }
    /// <summary>
    /// Defaults to an empty JSON object, so a new request proposes no changes.
    /// </summary>
    public string ProposedFieldsJson { get; set; } = "{}";
    public string Reason { get; set; } = "";
    public EditRequestStatus Status { get; set; } = EditRequestStatus.Pending;
    public Guid? ReviewedBy { get; set; }
    public DateTimeOffset? ReviewedAt { get; set; }
    public string ReviewerNote { get; set; } = "";
}
