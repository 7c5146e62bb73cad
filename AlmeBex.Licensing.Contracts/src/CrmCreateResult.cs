/*
 * Holds the id and the number returned for a newly created case.
 */
using System.Text.Json.Serialization;

namespace AlmeBex.Licensing.Contracts;

public sealed record CrmCreateResult
{
    [JsonPropertyName("case_id")]  public required Guid CaseId { get; init; }
    [JsonPropertyName("case_no")]  public required long CaseNo { get; init; }
}
