/*
 * Maps a row of the devices table for Postgrest and converts it into the DeviceRow that device
 * listings format. ToDeviceRow turns a missing id into Guid.Empty, so a row not yet saved still
 * converts.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using AlmeBex.Licensing.Contracts;

namespace AlmeBex.Core.Cloud.Devices;

/// <summary>A <c>devices</c> row: a device signed in to a family.</summary>
[Table("devices")]
public sealed class SupabaseDeviceRow : BaseModel
{
    /// <summary>Null on a new row, so the database makes the id.</summary>
    [PrimaryKey("id", false)] public Guid? Id { get; set; }
    [Column("device_instance_id")] public string DeviceInstanceId { get; set; } = "";
    [Column("auth_user_id")] public Guid? AuthUserId { get; set; }
    [Column("family_id")] public Guid? FamilyId { get; set; }
    [Column("user_display_name")] public string? UserDisplayName { get; set; }
    [Column("name")] public string? Name { get; set; }
    [Column("platform")] public string? Platform { get; set; }
    [Column("app_version")] public string? AppVersion { get; set; }
    [Column("registered_at")] public DateTimeOffset? RegisteredAt { get; set; }
    [Column("last_seen")] public DateTimeOffset? LastSeen { get; set; }

    /// <summary>
    /// FamilyId and AuthUserId are not carried over. The null-forgiving operators on
    /// UserDisplayName, Name and Platform only silence the compiler: a null column still arrives as
    /// null.
    /// </summary>
    public DeviceRow ToDeviceRow() => new()
    {
        Id = Id ?? Guid.Empty,
        DeviceInstanceId = DeviceInstanceId,
        UserDisplayName = UserDisplayName!,
        Name = Name!,
        Platform = Platform!,
        AppVersion = AppVersion,
        RegisteredAt = RegisteredAt,
        LastSeen = LastSeen,
    };
}
