/*
 * Maps three per-family tables in the public schema: the family itself, invitations to join it,
 * and the family's enrichment settings, each tied to a family by a uuid family id. The invite
 * keeps the family name next to that id and exposes RoleDisplay, which returns "Parent" only for
 * UserRole.Parent and "Child" for every other role. The settings flags are bools stored in integer
 * columns.
 */
using System.ComponentModel.DataAnnotations.Schema;
using AlmeBex.Licensing.Contracts;

namespace AlmeBex.Core.CloudBackend.Models;

/// <summary>
/// A family is the unit sharing is scoped to.
/// </summary>
[Table("families", Schema = "public")]
[System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "CA1515", Justification = "Supabase.Postgrest content model, instantiated by the EF entity converter.")]
public class Family
{
    [Column("id", TypeName = "uuid")] public Guid Id { get; set; }
    [Column("name", TypeName = "text")] public string Name { get; set; } = "";
    /// <summary>
    /// Defaults to the UTC time at construction, so a Family built in code already has a creation
    /// stamp before it is saved.
    /// </summary>
    [Column("created_at", TypeName = "timestamp with time zone")]
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// A parent's invite to another user to join their family.
/// </summary>
[Table("family_invites", Schema = "public")]
[System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "CA1515", Justification = "Supabase.Postgrest content model, instantiated by the EF entity converter.")]
public class FamilyInvite
{
    [Column("id", TypeName = "uuid")] public Guid Id { get; set; }
    [Column("family_id", TypeName = "uuid")] public Guid FamilyId { get; set; }
    [Column("family_name", TypeName = "text")] public string FamilyName { get; set; } = "";
    [Column("email", TypeName = "text")] public string Email { get; set; } = "";
    [Column("role", TypeName = "text")] public UserRole Role { get; set; }
    /// <summary>
    /// Free text; the shown code defines no allowed values for it.
    /// </summary>
    [Column("status", TypeName = "text")] public string Status { get; set; } = "";
    [Column("created_at", TypeName = "timestamp with time zone")]
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// There is no initializer here, so an invite built without setting this carries
    /// DateTimeOffset's default value, year 1, as its expiry.
    /// </summary>
    [Column("expires_at", TypeName = "timestamp with time zone")]
    public DateTimeOffset ExpiresAt { get; set; }
    [Column("accepted_at", TypeName = "timestamp with time zone")]
    public DateTimeOffset? AcceptedAt { get; set; }
    [Column("token", TypeName = "text")] public string Token { get; set; } = "";
    
    /// <summary>Display string for the role (e.g., "Parent" or "Child").</summary>
    public string RoleDisplay => Role == UserRole.Parent ? "Parent" : "Child";
}

/// <summary>
/// Cloud copy of the family's enrichment policy: which sources to use (PDF
/// metadata, ISBN lookup, cover OCR, LLM), the LLM provider and model, and the
/// confidence and spend thresholds. One row per family.
/// </summary>
[Table("family_settings", Schema = "public")]
[System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "CA1515", Justification = "Supabase.Postgrest content model, instantiated by the EF entity converter.")]
public class FamilySettings
{
    [Column("family_id", TypeName = "uuid")] public Guid FamilyId { get; set; }
    /// <summary>
    /// Each enrichment source flag defaults to true, so a settings object created in code has all
    /// four sources switched on until told otherwise.
    /// </summary>
    [Column("enrich_use_pdf_metadata", TypeName = "integer")] public bool EnrichUsePdfMetadata { get; set; } = true;
    [Column("enrich_use_isbn_lookup", TypeName = "integer")] public bool EnrichUseIsbnLookup { get; set; } = true;
    [Column("enrich_use_cover_ocr", TypeName = "integer")] public bool EnrichUseCoverOcr { get; set; } = true;
    [Column("enrich_use_llm", TypeName = "integer")] public bool EnrichUseLlm { get; set; } = true;
    [Column("enrich_llm_provider", TypeName = "text")] public string EnrichLlmProvider { get; set; } = "openai";
    [Column("enrich_llm_model", TypeName = "text")] public string EnrichLlmModel { get; set; } = "";
    /// <summary>
    /// With no initializer, the threshold is zero unless it is set in code or loaded from the row.
    /// </summary>
    [Column("enrich_confidence_threshold", TypeName = "double precision")] public double EnrichConfidenceThreshold { get; set; }
    /// <summary>
    /// Unlike the source flags, auto-publish has no initializer and so starts as false.
    /// </summary>
    [Column("enrich_auto_publish", TypeName = "integer")] public bool EnrichAutoPublish { get; set; }
    [Column("enrich_monthly_budget_usd", TypeName = "bigint")] public decimal? EnrichMonthlyBudgetUsd { get; set; }
    /// <summary>
    /// Like the other timestamps, this defaults to the UTC time at construction.
    /// </summary>
    [Column("updated_at", TypeName = "timestamp with time zone")]
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}
