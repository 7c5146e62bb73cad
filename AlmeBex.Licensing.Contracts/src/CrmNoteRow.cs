/*
 * Maps one case note from snake_case JSON. Every member is required, so a payload missing the id,
 * body, author, source or creation time is rejected.
 */
using System.Text.Json.Serialization;

namespace AlmeBex.Licensing.Contracts;

public sealed record CrmNoteRow
{
    [JsonPropertyName("note_id")]     public required Guid NoteId { get; init; }
    [JsonPropertyName("body")]        public required string Body { get; init; }
    [JsonPropertyName("author_name")] public required string AuthorName { get; init; }
    [JsonPropertyName("source")]      public required string Source { get; init; }
    [JsonPropertyName("created_at")]  public required DateTimeOffset CreatedAt { get; init; }
}
