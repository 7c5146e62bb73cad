/*
 * Carries one session of a family member as JSON for an admin view: who ran it, which book if any,
 * its mode, status, score, start and end times, and whether a recording and capture exist.
 */
using System.Text.Json.Serialization;

namespace AlmeBex.Licensing.Contracts;

/// <summary>
/// One pupil ⇄ book/video co-occurrence inside a family_manager's family.
/// Drives the per-family tab in admin's License Management screen.
/// </summary>
public sealed record FamilySessionRow
{
    [JsonPropertyName("session_id")]    public Guid SessionId { get; init; }
    [JsonPropertyName("user_id")]        public Guid UserId { get; init; }
    [JsonPropertyName("user_name")]      public string? UserName { get; init; }
    /// <summary>
    /// BookId and BookTitle are both nullable, so a row can describe a session with no book
    /// attached.
    /// </summary>
    [JsonPropertyName("book_id")]        public Guid? BookId { get; init; }
    [JsonPropertyName("book_title")]     public string? BookTitle { get; init; }
    [JsonPropertyName("mode")]           public string Mode { get; init; } = null!;
    [JsonPropertyName("status")]         public string Status { get; init; } = null!;
    [JsonPropertyName("score_pct")]      public decimal? ScorePct { get; init; }
    [JsonPropertyName("started_at")]     public DateTimeOffset StartedAt { get; init; }
    /// <summary>
    /// EndedAt is nullable while StartedAt is not, so a row may carry a start time with no end
    /// time.
    /// </summary>
    [JsonPropertyName("ended_at")]       public DateTimeOffset? EndedAt { get; init; }
    [JsonPropertyName("has_recording")]  public bool HasRecording { get; init; }
    [JsonPropertyName("capture_id")]     public Guid? CaptureId { get; init; }
}
