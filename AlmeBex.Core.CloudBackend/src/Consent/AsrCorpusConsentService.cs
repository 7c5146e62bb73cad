using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Supabase;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace AlmeBex.Core.CloudBackend.Consent;

/// <summary>
/// Result of a single ASR-corpus consent call. Mirrors a
/// CorpusSovereignty.recordGrant / recordWithdrawal receipt, parsed from
/// the RPC's JSONB return so the Settings page can show the counts.
/// </summary>
public sealed class AsrCorpusConsentResult
{
    /// <summary>The granted flag the RPC wrote (true on grant, false on withdrawal).</summary>
    [JsonPropertyName("granted")]
    public bool Granted { get; set; }

    /// <summary>Sessions auto-enrolled as eligible on grant (0 on withdrawal).</summary>
    [JsonPropertyName("enrolled")]
    public int Enrolled { get; set; }

    /// <summary>Rows removed on withdrawal, a CorpusSovereignty.cascadeWithdrawal
    /// hook.</summary>
    [JsonPropertyName("removed")]
    public int Removed { get; set; }
}

/// <summary>
/// Real ASR-corpus consent implementation (backend parity). Reads the
/// reader's ledger row from <c>asr_corpus_consent</c> and writes through the
/// <c>set_asr_corpus_consent</c> RPC - the only supported write path, since
/// the underlying table denies direct table writes.
/// </summary>
public sealed class AsrCorpusConsentService : IAsrCorpusConsentService
{
    private readonly Client _supabase;
    private readonly ILogger<AsrCorpusConsentService> _logger;

    public AsrCorpusConsentService(Client supabase, ILogger<AsrCorpusConsentService> logger)
    {
        _supabase = supabase;
        _logger = logger;
    }

    /// <summary>
    /// The reader's current consent state. A missing ledger row returns false
    /// (the default-deny posture - ASR corpus consent is opt-IN). A user
    /// is only ever able to read their OWN row (RLS SELECT, readerUserId =
    /// auth.uid()), so no cross-reader leak is possible.
    /// </summary>
    public async Task<bool> IsGrantedAsync(Guid readerUserId, CancellationToken ct)
    {
        var response = await _supabase
            .Postgrest.Table<AsrCorpusConsentRow>()
            .Filter("user_id", Supabase.Postgrest.Constants.Operator.Equals, readerUserId.ToString())
            .Get(ct);
        // A missing row gives a null Model, which maps to false. Only a stored granted = true
        // returns true.
        return response?.Model?.Granted == true;
    }

    public async Task<AsrCorpusConsentResult> SetAsync(Guid readerUserId, bool granted, CancellationToken ct)
    {
        // The anonymous object's property names become the RPC's named arguments, so p_user_id and
        // reader_granted must match the function's parameter names exactly.
        var response = await _supabase
            .Postgrest.Rpc(
                "set_asr_corpus_consent",
                new
                {
                    p_user_id = readerUserId,
                    reader_granted = granted,
                });

        var content = response?.Content;
        // An empty body still reports the requested flag, with Enrolled and Removed left at 0.
        if (string.IsNullOrEmpty(content))
        {
            return new AsrCorpusConsentResult { Granted = granted };
        }
        // A literal JSON null deserializes to null and takes the same fallback. Malformed JSON
        // throws JsonException to the caller.
        return JsonSerializer.Deserialize<AsrCorpusConsentResult>(content)
            ?? new AsrCorpusConsentResult { Granted = granted };
    }
}

/// <summary>
/// PostgREST model for <c>public.asr_corpus_consent</c>.
/// One row per user; writes go through the <c>set_asr_corpus_consent</c> RPC
/// because this table denies direct INSERT/UPDATE.
/// </summary>
[Table("asr_corpus_consent")]
public sealed class AsrCorpusConsentRow : BaseModel
{
    [PrimaryKey("user_id", false)]
    [Column("user_id")]
    public string UserId { get; set; } = string.Empty;

    [Column("granted")]
    public bool Granted { get; set; }

    [Column("consent_version")]
    public string ConsentVersion { get; set; } = string.Empty;

    [Column("granted_at")]
    public DateTime? GrantedAt { get; set; }

    [Column("withdrawn_at")]
    public DateTime? WithdrawnAt { get; set; }
}
