/*
 * Two immutable records carry email lists and their members as JSON, each property bound to a
 * snake_case key.
 */
using System.Text.Json.Serialization;

namespace AlmeBex.Licensing.Contracts;

public sealed record EmailListRow
{
    [JsonPropertyName("id")]             public Guid Id { get; init; }
    /// <summary>
    /// Name and Email are non-nullable but start as null!, so a payload missing that key leaves
    /// them null despite the annotation.
    /// </summary>
    [JsonPropertyName("name")]           public string Name { get; init; } = null!;
    [JsonPropertyName("member_count")]   public long MemberCount { get; init; }
    [JsonPropertyName("created_at")]     public DateTimeOffset CreatedAt { get; init; }
}

public sealed record EmailListMemberRow
{
    [JsonPropertyName("id")]             public Guid Id { get; init; }
    [JsonPropertyName("email")]          public string Email { get; init; } = null!;
    [JsonPropertyName("created_at")]     public DateTimeOffset CreatedAt { get; init; }
}
