/*
 * Maps one row of the consent_acceptances table for the Supabase Postgrest client, with each
 * property bound to its column by attribute; the static NewForInsert factory fills a row for
 * insertion from an acceptance's document type, version, user agent and source app.
 */
using System;
using System.Text.Json.Serialization;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories
{
    /// <summary>
    /// Postgrest DTO for public.consent_acceptances.
    /// </summary>
    [Table("consent_acceptances")]
    internal class SupabaseConsentAcceptanceRow : BaseModel
    {
        /// <summary>
        /// The null! initialisers only silence nullable warnings; the strings hold null until a
        /// setter or the client fills them.
        /// </summary>
        private Guid          _id;
        private Guid          _authUserId;
        private string        _document        = null!;
        private string        _documentVersion = null!;
        private string        _appVersion      = null!;
        private string        _platform        = null!;

        /// <summary>
        /// With false as the second argument the client leaves id out of inserts, so a row from
        /// NewForInsert, whose Id stays Guid.Empty, gets its key from the database.
        /// </summary>
        [PrimaryKey("id", false)]
        public Guid Id { get => _id; set => _id = value; }

        [Column("auth_user_id")]
        public Guid AuthUserId { get => _authUserId; set => _authUserId = value; }

        [Column("document")]
        public string Document { get => _document; set => _document = value; }

        [Column("document_version")]
        public string DocumentVersion { get => _documentVersion; set => _documentVersion = value; }

        /// <summary>
        /// NewForInsert sets neither AppVersion nor Platform, so both stay null on a new row.
        /// </summary>
        [Column("app_version")]
        public string AppVersion { get => _appVersion; set => _appVersion = value; }

        [Column("platform")]
        public string Platform { get => _platform; set => _platform = value; }

        [Column("doc_type")] public string? DocType { get; set; }
        [Column("version")] public string? Version { get; set; }
        [Column("user_agent")] public string? UserAgent { get; set; }
        [Column("source_app")] public string? SourceApp { get; set; }

        /// <summary>A new acceptance; the document is written under both its older and its current column names.</summary>
        public static SupabaseConsentAcceptanceRow NewForInsert(Guid authUserId, string docType, string version, string userAgent, string sourceApp) =>
            new()
            {
                AuthUserId = authUserId, Document = docType, DocumentVersion = version, DocType = docType, Version = version,
                UserAgent = userAgent, SourceApp = sourceApp,
            };
    }
}
