using System.Text.Json.Serialization;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// Postgrest projection of the <c>birth_date</c> column on <c>users</c>.
/// Stored as a nullable text column (ISO YYYY-MM-DD).
/// </summary>
[Table("users")]
internal class SupabaseUserBirthDateRow : BaseModel
{
    /// <summary>
    /// Id is excluded from inserts. This type maps only birth_date of an existing users row.
    /// </summary>
    [PrimaryKey("id", shouldInsert: false)]
    public Guid Id { get; set; }

    [Column("birth_date")]
    public string? BirthDateRaw { get; set; }
}
