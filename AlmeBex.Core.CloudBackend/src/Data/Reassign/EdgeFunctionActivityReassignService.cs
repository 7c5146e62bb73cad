using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Enrichment;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.Reassign;

/// <summary>
/// <see cref="IActivityReassignService"/> impl that POSTs to the
/// <c>admin-reassign-activity</c> Edge Function. Bearer is the current
/// Supabase JWT (must be admin / service_role). The function validates
/// is_admin server-side too — this UI gate is convenience, not security.
/// </summary>
public sealed class EdgeFunctionActivityReassignService : IActivityReassignService
{
    private readonly EdgeFunctionClient _edge;
    private readonly IAuthService _auth;
    private readonly ILogger<EdgeFunctionActivityReassignService> _logger;

    public EdgeFunctionActivityReassignService(
        EdgeFunctionClient edge,
        IAuthService auth,
        ILogger<EdgeFunctionActivityReassignService> logger)
    {
        _edge = edge;
        _auth = auth;
        _logger = logger;
    }

    /// <summary>
    /// True only with a user id, an access token and an admin role.
    /// </summary>
    public bool CanReassign
    {
        get
        {
            if (string.IsNullOrEmpty(_auth.UserId) || string.IsNullOrEmpty(_auth.AccessToken)) return false;
            return _auth.CurrentRole == UserRole.Admin;
        }
    }

    public Task ReassignAsync(ActivityKind kind, Guid activityId, Guid targetUserId, CancellationToken ct = default)
        => ReassignAsyncCore(kind, activityId, targetUserId, ct);

    private async Task ReassignAsyncCore(ActivityKind kind, Guid activityId, Guid targetUserId, CancellationToken ct)
    {
        // Re-checked at call time because auth state can change after the UI read CanReassign.
        if (!CanReassign) throw new InvalidOperationException("Admin required to reassign");

        var result = await _edge.InvokeAsync<object, ReassignActivityResult>("admin-reassign-activity", new
        {
            kind = System.Text.Json.JsonNamingPolicy.SnakeCaseLower.ConvertName(kind.ToString()),
            activity_id = activityId,
            target_auth_uid = targetUserId,
        }, ct).ConfigureAwait(false);

        // A null body and Ok = false both throw, and no server detail is passed on.
        if (result is null || !result.Ok)
            throw new InvalidOperationException("Reassign returned no OK");
    }

    private sealed record ReassignActivityResult(bool Ok);
}
