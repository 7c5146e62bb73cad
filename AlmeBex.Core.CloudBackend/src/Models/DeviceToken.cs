/*
 * Maps one push registration to a row of public.device_tokens, holding the owning user's id, the
 * device platform and the push token string. Both timestamps default to the UTC time at which the
 * object is constructed.
 */
using System.ComponentModel.DataAnnotations.Schema;
using AlmeBex.Licensing.Contracts;

namespace AlmeBex.Core.CloudBackend.Models;

/// <summary>
/// A device's push registration.
/// </summary>
[Table("device_tokens", Schema = "public")]
[System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "CA1515", Justification = "Supabase.Postgrest content model, instantiated by the EF entity converter.")]
public class DeviceToken
{
    [Column("id", TypeName = "uuid")] public Guid Id { get; set; }
    [Column("user_id", TypeName = "uuid")] public Guid UserId { get; set; }
    [Column("platform", TypeName = "text")] public DevicePlatform Platform { get; set; }
    [Column("token", TypeName = "text")] public string Token { get; set; } = "";
    [Column("registered_at", TypeName = "timestamp with time zone")]
    public DateTimeOffset RegisteredAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Unless the loader overwrites it, an object built in code starts out as last seen at its
    /// construction time, the same instant as RegisteredAt.
    /// </summary>
    [Column("last_seen", TypeName = "timestamp with time zone")]
    public DateTimeOffset LastSeen { get; set; } = DateTimeOffset.UtcNow;
}
