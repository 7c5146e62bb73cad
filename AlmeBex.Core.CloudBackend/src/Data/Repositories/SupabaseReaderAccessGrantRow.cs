using System;
using System.Text.Json.Serialization;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using AlmeBex.Core.CloudBackend.Models;
using BaseModel = Supabase.Postgrest.Models.BaseModel;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

[Table("reader_access_grants")]
internal class SupabaseReaderAccessGrantRow : BaseModel
{
    /// <summary>
    /// With the second argument false, the id is left out of inserts, so the database supplies it.
    /// </summary>
    [PrimaryKey("id", false)]
    public Guid Id { get; set; }

    [Column("reader_id")]
    public Guid ReaderId { get; set; }

    /// <summary>
    /// Nullable and copied as-is, so a grant can be mapped with only TeacherEmail identifying the
    /// teacher.
    /// </summary>
    [Column("teacher_id")]
    public Guid? TeacherId { get; set; }

    [Column("teacher_email")]
    public string TeacherEmail { get; set; } = "";

    [Column("status")]
    public string Status { get; set; } = "";

    [Column("initiated_by")]
    public string InitiatedBy { get; set; } = "";

    [Column("created_by")]
    public Guid? CreatedBy { get; set; }

    [Column("created_by_name")]
    public string? CreatedByName { get; set; }

    [Column("approved_by")]
    public Guid? ApprovedBy { get; set; }

    [Column("approved_by_name")]
    public string? ApprovedByName { get; set; }

    [Column("revoked_by")]
    public Guid? RevokedBy { get; set; }

    [Column("revoked_by_name")]
    public string? RevokedByName { get; set; }

    [Column("created_at")]
    public DateTimeOffset CreatedAt { get; set; }

    [Column("accepted_at")]
    public DateTimeOffset? AcceptedAt { get; set; }

    [Column("revoked_at")]
    public DateTimeOffset? RevokedAt { get; set; }

    [Column("expires_at")]
    public DateTimeOffset ExpiresAt { get; set; }

    public ReaderAccessGrant ToDomain() => new()
    {
        Id = Id,
        ReaderId = ReaderId,
        TeacherId = TeacherId,
        TeacherEmail = TeacherEmail,
        Status = Enum.TryParse(Status, ignoreCase: true, out ReaderAccessGrantStatus status) ? status : ReaderAccessGrantStatus.Revoked,
        // Grants a family admin made ("admin") count as family-initiated.
        InitiatedBy = Enum.TryParse(InitiatedBy, ignoreCase: true, out ReaderAccessGrantInitiator by) ? by : ReaderAccessGrantInitiator.Family,
        CreatedBy = CreatedBy,
        CreatedByName = CreatedByName,
        ApprovedBy = ApprovedBy,
        ApprovedByName = ApprovedByName,
        RevokedBy = RevokedBy,
        RevokedByName = RevokedByName,
        CreatedAt = CreatedAt,
        AcceptedAt = AcceptedAt,
        RevokedAt = RevokedAt,
        ExpiresAt = ExpiresAt,
    };
}
