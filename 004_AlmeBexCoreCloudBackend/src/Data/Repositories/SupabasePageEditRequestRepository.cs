using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Models;
using Supabase;
using Supabase.Realtime.Interfaces;
using Supabase.Realtime.PostgresChanges;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

public sealed partial class SupabasePageEditRequestRepository : IPageEditRequestRepository
{
    private readonly Client _supabase;
    private readonly IAuthService _auth;
    private readonly ILogger<SupabasePageEditRequestRepository> _logger;
    /// <summary>
    /// Raised by OnPageEditRequestChanged with the converted row.
    /// </summary>
    public event EventHandler<PageEditRequest>? Changed;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public SupabasePageEditRequestRepository(
        Client supabase,
        IAuthService auth,
        IRealtimeConnectionGate realtimeGate,
        ILogger<SupabasePageEditRequestRepository> logger)
    {
        _supabase = supabase;
        _auth = auth;
        _logger = logger;
    }

    public async Task<Guid> CreateAsync(Guid pageId, string? proposedText, string? reason, CancellationToken ct = default)
    {
        // Every new request starts as Pending.
        var row = new SupabasePageEditRequestRow { PageId = pageId, ProposedText = proposedText, Reason = reason, Status = PageEditRequestStatuses.Pending };
        var result = await _supabase.From<SupabasePageEditRequestRow>().Insert(row, cancellationToken: ct);
        var inserted = result.Models.FirstOrDefault();
        // Throws rather than returning an empty id when the insert gives no row back.
        if (inserted is null) throw new InvalidOperationException("Page edit request insert returned no row.");
        return inserted.Id;
    }

    public async Task<IReadOnlyList<PageEditRequest>> ListPendingAsync(CancellationToken ct = default)
    {
        var result = await _supabase.From<SupabasePageEditRequestRow>()
            .Filter("status", Supabase.Postgrest.Constants.Operator.Equals, PageEditRequestStatuses.Pending)
            .Get(ct);
        return result.Models.Select(ToPageEditRequest).ToList();
    }

    public async Task<int> GetPendingCountAsync(CancellationToken ct = default)
    {
        // Counts by fetching every pending row. A null model list counts as zero.
        var result = await _supabase.From<SupabasePageEditRequestRow>()
            .Filter("status", Supabase.Postgrest.Constants.Operator.Equals, PageEditRequestStatuses.Pending)
            .Get(ct);
        return result.Models?.Count ?? 0;
    }

    /// <summary>
    /// Maps the changed row and raises Changed. With no subscriber, nothing happens.
    /// </summary>
    private void OnPageEditRequestChanged(IRealtimeChannel sender, PostgresChangesResponse change) => Changed?.Invoke(this, ToPageEditRequest(change.Model<SupabasePageEditRequestRow>()!));
}
