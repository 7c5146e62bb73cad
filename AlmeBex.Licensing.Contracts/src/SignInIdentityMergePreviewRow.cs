using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlmeBex.Licensing.Contracts;

/// <summary>
/// One row of <c>public.find_merge_candidates_for_target</c> — a user_profile
/// whose email matches a sign-in identity, joined with auth.users + the caller's
/// user_lifecycle for the suffix display, plus a human-readable summary of any
/// paid records that would need to move if this source's identity were
/// absorbed. Mirrors the dict
/// <c>licensing_admin.list_merge_source_rows</c> builds in
/// <c>licensing_admin.py</c>.
/// </summary>
public sealed record SignInIdentityMergePreviewRow
{
    /// <summary>
    /// Parsed from a GUID string; a malformed value throws, and an absent key leaves Guid.Empty.
    /// </summary>
    [JsonPropertyName("source_auth_user_id")]
    public Guid SourceAuthUserId { get; init; }

    [JsonPropertyName("source_email")]
    public string SourceEmail { get; init; }

    [JsonPropertyName("source_is_relay")]
    public bool SourceIsRelay { get; init; }

    [JsonPropertyName("source_content")]
    public DuplicateAccountContent SourceContent { get; init; }

    [JsonPropertyName("source_family_name")]
    public string SourceFamilyName { get; init; }

    /// <summary>
    /// Same parsing rule as SourceAuthUserId.
    /// </summary>
    [JsonPropertyName("target_user_id")]
    public Guid TargetUserId { get; init; }

    [JsonPropertyName("target_display_name")]
    public string TargetDisplayName { get; init; }

    [JsonPropertyName("target_email")]
    public string TargetEmail { get; init; }

    [JsonPropertyName("target_family_name")]
    public string TargetFamilyName { get; init; }

    /// <summary>
    /// Kept as one string exactly as sent, not split into providers.
    /// </summary>
    [JsonPropertyName("providers_moving")]
    public string ProvidersMoving { get; init; }

    /// <summary>
    /// Nullable, so both an absent key and JSON null read as null.
    /// </summary>
    [JsonPropertyName("blocked_reason")]
    public string? BlockedReason { get; init; }

    /// <summary>
    /// Defaults to false when absent; the deserializer reads it independently of BlockedReason.
    /// </summary>
    [JsonPropertyName("can_merge")]
    public bool CanMerge { get; init; }
}
