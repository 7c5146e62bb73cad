/*
 * Maps a row of the legal_change_declines table, which holds one decline per user, document and
 * document version; those three columns form its composite key. NewForInsert builds the row with
 * the document and its version each copied into two columns.
 */
using System;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

[Table("legal_change_declines")]
internal class SupabaseLegalDeclineRow : BaseModel
{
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

    /// <summary>
    /// NewForInsert sets neither AppVersion nor Platform, so rows built there leave both null.
    /// </summary>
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

    /// <summary>
    /// Set by NewForInsert alongside the key columns: DocType mirrors Document and Version mirrors
    /// DocumentVersion. For example, a call with version "2" writes "2" to both DocumentVersion and
    /// Version.
    /// </summary>
    [Column("doc_type")] public string? DocType { get; set; }
    [Column("version")] public string? Version { get; set; }
    [Column("user_agent")] public string? UserAgent { get; set; }
    [Column("source_app")] public string? SourceApp { get; set; }

    /// <summary>A new decline; the document is written under both its key columns and its current names.</summary>
    public static SupabaseLegalDeclineRow NewForInsert(Guid authUserId, string docType, string version, string userAgent, string sourceApp) =>
        new()
        {
            AuthUserId = authUserId, Document = docType, DocumentVersion = version, DocType = docType, Version = version,
            UserAgent = userAgent, SourceApp = sourceApp,
        };
}
