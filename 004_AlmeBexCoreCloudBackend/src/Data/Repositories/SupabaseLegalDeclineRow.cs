using System;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// One row per declined legal document version.
/// </summary>
[Table("legal_change_declines")]
internal class SupabaseLegalDeclineRow : BaseModel
{
    /// <summary>
    /// auth_user_id, document and document_version together form the key, so one user can hold a
    /// row per version.
    /// </summary>
    [PrimaryKey("auth_user_id", false)]
    public Guid AuthUserId
    {
        get; set;
    }

    [PrimaryKey("document", false)]
    public string Document
    {
        get; set;
    } = default!;

    [PrimaryKey("document_version", false)]
    public string DocumentVersion
    {
        get; set;
    } = default!;

    [Column("app_version", ignoreOnInsert: false, ignoreOnUpdate: false)]
    public string? AppVersion
    {
        get; set;
    }

    [Column("platform", ignoreOnInsert: false, ignoreOnUpdate: false)]
    public string? Platform
    {
        get; set;
    }
}
