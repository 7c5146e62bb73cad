namespace AlmeBex.Core.CloudBackend.Models;

/// <summary>A family member as the app shows it (a <c>users</c> row).</summary>
public sealed record User(
    Guid Id,
    string Username,
    string? DisplayName,
    Guid FamilyId,
    UserRole Role,
    DateTimeOffset CreatedAt = default)
{
    public Guid AuthUserId { get; set; }
    public DateTime? BirthDate { get; set; }
    public string? AvatarUrl { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public DateTimeOffset? RemovedAt { get; set; }
    public DateTimeOffset? PurgeAfter { get; set; }
}
