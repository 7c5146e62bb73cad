/*
 * Maps one row of the family_invites table for the Supabase Postgrest client and converts it to
 * the FamilyInvite model through ToModel. Properties are bound to columns by attribute, and the
 * model gets the same values, with null strings turned into empty ones.
 */
using System;
using System.Text.Json.Serialization;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories
{
    [Table("family_invites")]
    internal class SupabaseFamilyInviteRow : BaseModel
    {
        private Guid _id;
        private Guid _familyId;
        private string _familyName = null!;
        private string _email = null!;
        private UserRole _role;
        private string _status = null!;
        private DateTimeOffset _createdAt;
        private DateTimeOffset _expiresAt;
        private DateTimeOffset? _acceptedAt;
        private string? _token;

        /// <summary>
        /// The false argument tells the client not to send the key on insert.
        /// </summary>
        [PrimaryKey("id", false)] public Guid Id { get => _id; set => _id = value; }
        [Column("family_id")] public Guid FamilyId { get => _familyId; set => _familyId = value; }
        [Column("family_name")] public string FamilyName { get => _familyName; set => _familyName = value; }
        [Column("email")] public string Email { get => _email; set => _email = value; }
        [Column("role")] public UserRole Role { get => _role; set => _role = value; }
        [Column("status")] public string Status { get => _status; set => _status = value; }
        [Column("created_at")] public DateTimeOffset CreatedAt { get => _createdAt; set => _createdAt = value; }
        [Column("expires_at")] public DateTimeOffset ExpiresAt { get => _expiresAt; set => _expiresAt = value; }
        /// <summary>
        /// Null passes through ToModel unchanged, unlike the string columns.
        /// </summary>
        [Column("accepted_at")] public DateTimeOffset? AcceptedAt { get => _acceptedAt; set => _acceptedAt = value; }
        [Column("token")] public string? Token { get => _token; set => _token = value; }

        /// <summary>
        /// Each string is coalesced to empty, so the model never holds null for FamilyName, Email,
        /// Status or Token; a row with no token yields Token == "". Dates and Role are copied as
        /// they are.
        /// </summary>
        public FamilyInvite ToModel() => new()
        {
            Id = Id,
            FamilyId = FamilyId,
            FamilyName = FamilyName ?? "",
            Email = Email ?? "",
            Role = Role,
            Status = Status ?? "",
            CreatedAt = CreatedAt,
            ExpiresAt = ExpiresAt,
            AcceptedAt = AcceptedAt,
            Token = Token ?? "",
        };
    }
}
