using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlmeBex.Licensing.Contracts;

/// <summary>
/// <c>SupabaseLicensing.ensure_account</c> — trial account upsert result.
/// Mirrors the dict <c>ensure_account</c> builds in <c>supabase_client.py</c>.
/// </summary>
public sealed record AccountUpsertResult(
    string Status,
    [property: JsonPropertyName("evaluation_number")] string EvaluationNumber = "");
