using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Supabase;
using Supabase.Postgrest.Interfaces;
using Supabase.Postgrest.Responses;
using Supabase.Realtime.PostgresChanges;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// Online-only repository for <c>reader_access_grants</c>. Reads are RLS-scoped (reader
/// sees their own active grants; teacher sees those they can read about) and labeled server-side.
/// Grant/revoke/leave/delete go through the REVOKE-gated RPCs. Mutations throw
/// <see cref="OfflineActionException"/> while offline because the cache is read-only.
/// </summary>
public sealed class SupabaseReaderAccessGrantRepository : IReaderAccessGrantRepository
{
    /// <summary>
    /// Matched ordinally against the RPC error's ErrorToken in SurfaceRpcError. Any other token
    /// falls through to InvalidOperationException.
    /// </summary>
    private const string NotAllowedToken = "not_allowed";
    private const string NotAllowedMessage = "You don't have permission to do that.";

    // SQLSTATE 42501 = insufficient_privilege. The server raises it whenever the RPC's caller
    // doesn't hold the pinned predicate (active teacher-row). Each grant RPC raises
    // insufficient_privilege via ZR.raise_not_allowed('not_allowed') which Postgrest re-hydrates
    // as PostgrestException with Code=42501 + ErrorToken="not_allowed".
    private const string PermissionDeniedCode = "42501";

    // SQLSTATE PGRST202 (PostgREST) = "Could not find the function public.X(args) in the schema cache".
    // Returned when the named RPC isn't installed in the live schema. Distinct from 42501: the
    // function ISN'T being refused, it's missing. Without recognizing it, teacher / admin parent-add
    // flows fail with an opaque PostgrestException even though the user has the right role.
    private const string NoSuchFunctionCode = "PGRST202";

    private readonly Client _supabase;
    private readonly IAuthService _auth;
    private readonly ILogger<SupabaseReaderAccessGrantRepository> _logger;

    public SupabaseReaderAccessGrantRepository(
        Client supabase,
        IAuthService auth,
        IRealtimeConnectionGate realtimeGate,
        ILogger<SupabaseReaderAccessGrantRepository> logger)
    {
        _supabase = supabase ?? throw new ArgumentNullException(nameof(supabase));
        _auth = auth ?? throw new ArgumentNullException(nameof(auth));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // The gate gets a factory, not a live subscription, so the Realtime listener is only
        // created when the gate invokes the lambda, not during construction.
        realtimeGate.SubscribeInBackground("reader_access_grants",
            async () => await _supabase.From<SupabaseReaderAccessGrantRow>()
                .On(PostgresChangesOptions.ListenType.All, HandleRealtime));
    }

    /// <summary>
    /// Raised from HandleRealtime for inserts, updates and deletes alike, keyed by the row's reader
    /// id.
    /// </summary>
    public event EventHandler<RepositoryChangedEventArgs<ReaderAccessGrant>>? Changed;

    /// <summary>
    /// Relay a Realtime change into the repository-level <see cref="Changed"/> event with the
    /// conventional <c>(import, changed, deleted)</c> ids payload. Centralizing the routing here
    /// keeps the cloud-specific knowledge — Insert/Update vs Delete, which row field carries
    /// the reader id — inside this layer.
    /// </summary>
    private void HandleRealtime(Supabase.Realtime.Interfaces.IRealtimeChannel sender, PostgresChangesResponse change)
    {
        if (change.Event == Supabase.Realtime.Constants.EventType.Delete)
        {
            if (change.OldModel<SupabaseReaderAccessGrantRow>() is { } removed)
                Changed?.Invoke(this, RepositoryChangedEventArgs<ReaderAccessGrant>.Delete(removed.ReaderId));
        }
        else if (change.Model<SupabaseReaderAccessGrantRow>() is { } model)
        {
            Changed?.Invoke(this, change.Event == Supabase.Realtime.Constants.EventType.Insert
                ? RepositoryChangedEventArgs<ReaderAccessGrant>.Create(model.ReaderId, model.ToDomain())
                : RepositoryChangedEventArgs<ReaderAccessGrant>.Update(model.ReaderId, model.ToDomain()));
        }
    }

    public async Task<IReadOnlyList<ReaderAccessGrant>> GetAllAsync(CancellationToken ct = default)
    {
        RequireOnline();
        // No filter here. Which rows come back depends entirely on the server's row-level policies
        // for the signed-in user.
        ModeledResponse<SupabaseReaderAccessGrantRow> response = await _supabase
            .From<SupabaseReaderAccessGrantRow>()
            .Get()
            .WaitAsync(ct);
        // A null Models list is treated as no rows, so callers get an empty list rather than null.
        return (response.Models ?? new List<SupabaseReaderAccessGrantRow>()).Select(m => m.ToDomain()).ToList();
    }

    public Task<IReadOnlyList<ReaderAccessGrant>> ListForCurrentTeacherAsync(CancellationToken ct = default)
    {
        Guid me = _auth.CurrentUserId ?? Guid.Empty;
        return ListWhereAsync(g => g.TeacherId == me, ct);
    }

    /// <summary>
    /// Pending grants awaiting the current user: a teacher's requests for this reader, or
    /// invites naming this teacher.
    /// </summary>
    public Task<IReadOnlyList<ReaderAccessGrant>> ListPendingInvitesForMeAsync(CancellationToken ct = default)
    {
        Guid me = _auth.CurrentUserId ?? Guid.Empty;
        return ListWhereAsync(g => g.Status == "pending"
            && ((g.ReaderId == me && g.InitiatedBy == "teacher") || (g.TeacherId == me && g.InitiatedBy != "teacher")), ct);
    }

    private async Task<IReadOnlyList<ReaderAccessGrant>> ListWhereAsync(
        System.Linq.Expressions.Expression<Func<SupabaseReaderAccessGrantRow, bool>> predicate, CancellationToken ct)
    {
        RequireOnline();
        ModeledResponse<SupabaseReaderAccessGrantRow> response = await _supabase
            .From<SupabaseReaderAccessGrantRow>()
            .Where(predicate)
            .Order("created_at", Supabase.Postgrest.Constants.Ordering.Descending)
            .Get(ct);
        return response.Models.Select(m => m.ToDomain()).ToList();
    }

    public async Task<IReadOnlyList<ReaderAccessGrant>> ListForReaderAsync(Guid readerId, CancellationToken ct = default)
    {
        RequireOnline();
        ModeledResponse<SupabaseReaderAccessGrantRow> response = await _supabase
            .From<SupabaseReaderAccessGrantRow>()
            .Filter(g => g.ReaderId, Supabase.Postgrest.Constants.Operator.Equals, readerId.ToString())
            .Get()
            .WaitAsync(ct);
        return (response.Models ?? new List<SupabaseReaderAccessGrantRow>()).Select(m => m.ToDomain()).ToList();
    }

    public async Task RequestAccessAsync(string readerEmail, CancellationToken ct = default)
    {
        RequireOnline();
        // A null email is treated like an empty one. Both raise ArgumentException before any RPC
        // is sent.
        string trimmed = (readerEmail ?? string.Empty).Trim();
        if (trimmed.Length == 0) throw new ArgumentException("Reader email is required.", nameof(readerEmail));
        // Unlike InviteTeacherAsync, the actor id is not checked locally. A missing profile id is
        // sent as null.
        BaseResponse result = await _supabase
            .Rpc("zr_grant_reader_access_by_email", new Dictionary<string, object?>
            {
                ["p_actor_id"] = _auth.CurrentUserId,
                ["p_reader_email"] = trimmed,
            }).WaitAsync(ct);
        // Converts errors that come back in the response body rather than as exceptions. A
        // not_allowed token becomes the permission exception.
        SurfaceRpcError(result, fallback: "called zr_grant_reader_access_by_email");
    }

    /// <summary>
    /// Grants the teacher identified by <paramref name="teacherEmail"/> access to the given reader
    /// through the admin variant of the grant RPC, which runs as SECURITY DEFINER and bypasses the
    /// active-teacher RLS gate. Used only by the admin parent-add UI for active admin/super_admin
    /// actors. The RPC itself enforces the role gate and writes an <c>admin_access_granted</c>
    /// audit row in one transaction.
    /// </summary>
    public async Task<Guid> InviteTeacherAsync(Guid readerId, string teacherEmail, CancellationToken ct = default)
    {
        RequireOnline();
        string trimmed = (teacherEmail ?? string.Empty).Trim();
        if (trimmed.Length == 0) throw new ArgumentException("Teacher email is required.", nameof(teacherEmail));

        // Checked before any network call, so a signed-out caller gets the standard permission
        // message without a round trip.
        Guid? actorId = _auth.CurrentUserId;
        if (actorId is null)
            throw new ReaderAccessGrantPermissionDeniedException(NotAllowedMessage);

        BaseResponse result;
        try
        {
            // The `when` filters below are tested in order. A PostgrestException with any other
            // code is not caught and reaches the caller unchanged.
            result = await _supabase
                .Rpc("admin_grant_reader_access_by_email", new Dictionary<string, object?>
                {
                    ["p_actor_id"] = actorId,
                    ["p_reader_id"] = readerId,
                    ["p_teacher_email"] = trimmed,
                })
                .WaitAsync(ct);
        }
        catch (TimeoutException timeoutEx)
        {
            // Only TimeoutException is mapped to the retry message. Cancellation through ct
            // propagates as is.
            _logger.LogWarning(timeoutEx, "Admin grant RPC timeout");
            throw new AdminGrantTimeoutException(
                "Couldn't reach the service. Retry when connection is back.",
                timeoutEx);
        }
        catch (Supabase.Postgrest.Exceptions.PostgrestException pgEx) when (string.Equals(pgEx.Code, NoSuchFunctionCode, StringComparison.Ordinal))
        {
            // PGRST202 = "function not found in schema cache". Distinct from "permission denied":
            // the function isn't installed. Without this branch the parent-add flow surfaces the
            // opaque "PGRST202 …" verbatim and the user can't tell their account isn't the problem.
            _logger.LogWarning(pgEx, "Grant RPC not installed on the Supabase target (PGRST202)");
            throw new ReaderAccessGrantPermissionDeniedException(
                "The parent-add function isn't installed on this server. Open almebex in the Supabase SQL editor and apply the latest DEV scripts.");
        }
        catch (Supabase.Postgrest.Exceptions.PostgrestException pgEx) when (string.Equals(pgEx.Code, PermissionDeniedCode, StringComparison.Ordinal))
        {
            _logger.LogWarning(pgEx, "Admin grant RPC permission denied");
            throw new ReaderAccessGrantPermissionDeniedException(
                "You don't have permission to add a parent.");
        }

        // Still needed after the try: without it, an error reported in the response rather than
        // thrown would be ignored and its content parsed as an id.
        SurfaceRpcError(result, fallback: "called admin_grant_reader_access_by_email");
        // Guid.Empty here means the call succeeded but returned no parseable UUID, not that it
        // failed.
        return ParseUuidFromRpcContent(result.Content);
    }

    /// <summary>
    /// Revoke, leave and delete differ only in the RPC name. All send just p_grant_id and share the
    /// offline gate and error mapping.
    /// </summary>
    public Task RevokeAsync(Guid grantId, CancellationToken ct = default) =>
        GrantMutationAsync("zr_revoke_reader_access_grant", grantId, "called zr_revoke_reader_access_grant", ct);

    public Task LeaveAsync(Guid grantId, CancellationToken ct = default) =>
        GrantMutationAsync("zr_reader_leave_reader_access_grant", grantId, "called zr_reader_leave_reader_access_grant", ct);

    public Task DeleteAsync(Guid grantId, CancellationToken ct = default) =>
        GrantMutationAsync("zr_reader_delete_reader_access_grant", grantId, "called zr_reader_delete_reader_access_grant", ct);

    public Task AcceptInviteAsync(Guid grantId, CancellationToken ct = default) =>
        ResolvePendingAsync(grantId, ReaderAccessGrantStatus.Active, ct);

    public Task ApproveRequestAsync(Guid grantId, CancellationToken ct = default) =>
        ResolvePendingAsync(grantId, ReaderAccessGrantStatus.Active, ct);

    public Task DeclineAsync(Guid grantId, CancellationToken ct = default) =>
        ResolvePendingAsync(grantId, ReaderAccessGrantStatus.Denied, ct);

    public Task WithdrawAsync(Guid grantId, CancellationToken ct = default) =>
        ResolvePendingAsync(grantId, ReaderAccessGrantStatus.Withdrawn, ct);

    /// <summary>Moves a pending grant to <paramref name="status"/>; a grant no longer pending is refused.</summary>
    private async Task ResolvePendingAsync(Guid grantId, ReaderAccessGrantStatus status, CancellationToken ct)
    {
        RequireOnline();
        IPostgrestTable<SupabaseReaderAccessGrantRow> update = _supabase.From<SupabaseReaderAccessGrantRow>()
            .Where(g => g.Id == grantId && g.Status == "pending")
            .Set(g => g.Status, status.ToString().ToLowerInvariant());
        if (status == ReaderAccessGrantStatus.Active)
        {
            update = update.Set(g => g.AcceptedAt!, DateTimeOffset.UtcNow)
                .Set(g => g.ApprovedBy!, _auth.CurrentUserId)
                .Set(g => g.ApprovedByName!, _auth.CurrentDisplayName);
        }
        ModeledResponse<SupabaseReaderAccessGrantRow> response = await update.Update(cancellationToken: ct);
        if (response.Models.Count == 0)
            throw new ReaderAccessGrantPermissionDeniedException(NotAllowedMessage);
    }

    /// <summary>Teachers and family admins may invite or request reader access.</summary>
    public Task<bool> IsCurrentUserEligibleTeacherAsync(CancellationToken ct = default) =>
        Task.FromResult(_auth.CurrentRole is UserRole.Teacher or UserRole.Admin);

    private async Task GrantMutationAsync(string procedure, Guid grantId, string fallback, CancellationToken ct)
    {
        RequireOnline();
        BaseResponse result = await _supabase.Rpc(procedure, new Dictionary<string, object?>
            {
                ["p_grant_id"] = grantId,
            }).WaitAsync(ct);
        SurfaceRpcError(result, fallback);
    }

    public async Task SetReaderCaptionAsync(Guid readerId, string? caption, CancellationToken ct = default)
    {
        RequireOnline();
        // Null, empty or whitespace captions are still written, as "()". Inner parens are dropped
        // too, e.g. "Name (Jr)" is stored as "(Name Jr)".
        string normalized = (caption ?? string.Empty).Trim();
        // Always wrap in parentheses, regardless of input shape. Idempotent inputs were
        // the source of the "(((Name)))" stack: a caller accidentally passing back data
        // they'd already normalized would wrap again. NormalizeCaption strips ALL
        // surrounding parens down to a single bare core, so we can safely re-wrap with
        // exactly one pair and never accumulate.
        //
        // Worked example, type "Name":
        //   raw  → "(Name)"    → "Name"   → "(Name)"
        //   raw  → "((Name))"  → "Name"   → "(Name)"
        //   raw  → "(((Name)))" → "Name"  → "(Name)"
        string formatted = string.IsNullOrEmpty(normalized) ? "()" : $"({NormalizeCaption(normalized)})";

        // The RPC raises insufficient_privilege with ErrorToken = 'not_allowed' for non-actors,
        // which we surface as the standard "don't have permission" message.
        BaseResponse result = await _supabase
            .Rpc("zr_update_reader_access_caption", new Dictionary<string, object?>
            {
                ["p_actor_id"] = _auth.CurrentUserId,
                ["p_reader_id"] = readerId,
                ["p_caption"] = formatted,
            }).WaitAsync(ct);

        SurfaceRpcError(result, fallback: "called zr_update_reader_access_caption");
    }

    /// <summary>
    /// Normalize a caption to its bare "core" — collapse the idempotency-trap shapes
    /// (Name)), ((Name)), (((Name))) all map to "Name". The canonical wrapped form is then
    /// rebuilt by <see cref="SetReaderCaptionAsync"/> as "(Name)".
    /// Peel ALL surrounding paren pairs, not just one, so an accidentally-stacked caption
    /// can't survive normalization and produce an eight-deep visual stack.
    /// </summary>
    internal static string NormalizeCaption(string caption)
    {
        string s = caption.Trim();
        // Peels a pair only when both ends are parens, e.g. "(a)(b)" becomes "a)(b", which the
        // Replace below turns into "ab". Each layer is trimmed, so "( (Name) )" also reduces to
        // "Name".
        while (s.Length >= 2 && s[0] == '(' && s[^1] == ')')
        {
            s = s[1..^1].Trim();
        }
        // Also strip any remaining paren characters that the trim-and-strip pass left
        // inside (e.g. ")Name()" or other mangled shapes). The canonical write-side wrap
        // adds exactly one pair; anything still carrying parens at this point is noise
        // we don't want to round-trip through.
        s = s.Replace("(", "").Replace(")", "").Trim();
        // May be empty, e.g. for "()" or "(( ))". SetCaptionAsync then writes "()".
        return s;
    }

    public async Task<IReadOnlyList<GrantedReader>> ListMyGrantedReadersAsync(CancellationToken ct = default)
    {
        RequireOnline();
        // p_at is this device's current UTC clock, so a skewed local clock changes the time the
        // server is given.
        BaseResponse result = await _supabase
            .Rpc("zr_get_visible_granted_readers", new Dictionary<string, object?>
            {
                ["p_actor_id"] = _auth.CurrentUserId,
                ["p_at"] = DateTimeOffset.UtcNow,
            }).WaitAsync(ct);
        SurfaceRpcError(result, fallback: "called zr_get_visible_granted_readers");
        // An empty body and a JSON null both mean no rows. Anything else must be a JSON array,
        // since EnumerateArray throws on any other root kind.
        if (string.IsNullOrWhiteSpace(result.Content) || result.Content == "null")
            return Array.Empty<GrantedReader>();
        using JsonDocument doc = JsonDocument.Parse(result.Content);
        // Rows the parser rejects are dropped silently, so the result can be shorter than the
        // server's row set.
        return doc.RootElement.EnumerateArray()
            .Select(el => ParseGrantedReaderRow(el))
            .Where(r => r is not null)
            .ToArray()!;
    }

    public async Task<IReadOnlyList<ReaderTeacherLink>> ListReaderTeachersAsync(Guid readerId, CancellationToken ct = default)
    {
        RequireOnline();
        BaseResponse result = await _supabase
            .Rpc("zr_get_reader_teacher_links", new Dictionary<string, object?>
            {
                ["p_actor_id"] = _auth.CurrentUserId,
                ["p_reader_id"] = readerId,
                ["p_at"] = DateTimeOffset.UtcNow,
            }).WaitAsync(ct);
        SurfaceRpcError(result, fallback: "called zr_get_reader_teacher_links");
        if (string.IsNullOrWhiteSpace(result.Content) || result.Content == "null")
            return Array.Empty<ReaderTeacherLink>();
        using JsonDocument doc = JsonDocument.Parse(result.Content);
        return doc.RootElement.EnumerateArray()
            .Select(el => ParseReaderTeacherLinkRow(el))
            .Where(link => link is not null)
            .ToArray()!;
    }

    /// <summary>
    /// Parse the actor-scoped row returned by zr_get_visible_granted_readers. Column set:
    /// (id, reader_id, teacher_id, caption, granted_at, created_at, reader_email,
    /// reader_display_name, grant_count, approved_grant_count, effective_status).
    /// </summary>
    private static GrantedReader? ParseGrantedReaderRow(JsonElement el)
    {
        // id, reader_id and a recognised effective_status are required. A row lacking any of them
        // is skipped, and other fields fall back to defaults.
        if (!el.TryGetProperty("id", out JsonElement idEl) || !idEl.TryGetGuid(out Guid id)) return null;
        if (!el.TryGetProperty("reader_id", out JsonElement readerEl) || !readerEl.TryGetGuid(out Guid readerId)) return null;
        // A missing or malformed teacher_id becomes Guid.Empty instead of dropping the row.
        Guid teacherId = el.TryGetProperty("teacher_id", out JsonElement teacherEl) && teacherEl.TryGetGuid(out Guid t) ? t : Guid.Empty;
        string caption = el.TryGetProperty("caption", out JsonElement captionEl) && captionEl.ValueKind == JsonValueKind.String
            ? captionEl.GetString() ?? string.Empty
            : string.Empty;
        // Timestamps without an offset are read as UTC. A missing or unparsable value yields
        // default(DateTime).
        DateTime grantedAt = el.TryGetProperty("granted_at", out JsonElement grantedEl) && grantedEl.ValueKind == JsonValueKind.String
            && DateTimeOffset.TryParse(grantedEl.GetString(), null, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out DateTimeOffset parsed)
            ? parsed.UtcDateTime
            : default;
        string? readerEmail = el.TryGetProperty("reader_email", out JsonElement re) && re.ValueKind == JsonValueKind.String ? re.GetString() : null;
        string? readerName = el.TryGetProperty("reader_display_name", out JsonElement rn) && rn.ValueKind == JsonValueKind.String ? rn.GetString() : null;
        // A missing grant_count defaults to 1 and a missing approved_grant_count to 0. GetInt32
        // throws if the number does not fit an int.
        int grantCount = el.TryGetProperty("grant_count", out JsonElement gce) && gce.ValueKind == JsonValueKind.Number ? gce.GetInt32() : 1;
        int approvedGrantCount = el.TryGetProperty("approved_grant_count", out JsonElement agce) && agce.ValueKind == JsonValueKind.Number
            ? agce.GetInt32()
            : 0;
        if (!el.TryGetProperty("effective_status", out JsonElement statusEl)
            || statusEl.ValueKind != JsonValueKind.String
            || !Enum.TryParse(
                statusEl.GetString(),
                ignoreCase: true,
                out ReaderAccessGrantStatus effectiveStatus))
        {
            return null;
        }

        // Blank email or name strings become null, so callers need only a null check.
        return new GrantedReader
        {
            GrantId = id,
            ReaderId = readerId,
            TeacherId = teacherId,
            Caption = caption,
            AcceptedAt = grantedAt,
            ReaderEmail = string.IsNullOrWhiteSpace(readerEmail) ? null : readerEmail,
            DisplayName = string.IsNullOrWhiteSpace(readerName) ? readerEmail ?? string.Empty : readerName,
            GrantCount = grantCount,
            ApprovedGrantCount = approvedGrantCount,
            EffectiveStatus = effectiveStatus,
        };
    }

    private static ReaderTeacherLink? ParseReaderTeacherLinkRow(JsonElement el)
    {
        // Only teacher_id is required here. Every other field has a fallback.
        if (!el.TryGetProperty("teacher_id", out JsonElement teacherEl) || !teacherEl.TryGetGuid(out Guid teacherId))
            return null;

        Guid readerId = el.TryGetProperty("reader_id", out JsonElement readerEl) && readerEl.TryGetGuid(out Guid parsedReaderId)
            ? parsedReaderId
            : Guid.Empty;
        string? teacherEmail = el.TryGetProperty("teacher_email", out JsonElement te) && te.ValueKind == JsonValueKind.String
            ? te.GetString()
            : null;
        string? teacherName = el.TryGetProperty("teacher_display_name", out JsonElement tn) && tn.ValueKind == JsonValueKind.String
            ? tn.GetString()
            : null;
        string? caption = el.TryGetProperty("caption", out JsonElement cap) && cap.ValueKind == JsonValueKind.String
            ? cap.GetString()
            : null;
        string? rawStatus = el.TryGetProperty("effective_status", out JsonElement status) && status.ValueKind == JsonValueKind.String
            ? status.GetString()
            : null;
        // Unlike ParseGrantedReaderRow, a missing or unrecognised status maps to Active instead of
        // dropping the row.
        ReaderAccessGrantStatus effectiveStatus = rawStatus switch
        {
            not null when Enum.TryParse(rawStatus, ignoreCase: true, out ReaderAccessGrantStatus parsedStatus) => parsedStatus,
            _ => ReaderAccessGrantStatus.Active,
        };
        DateTime grantedAt = el.TryGetProperty("granted_at", out JsonElement grantedEl) && grantedEl.ValueKind == JsonValueKind.String
            && DateTimeOffset.TryParse(grantedEl.GetString(), null, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out DateTimeOffset parsed)
            ? parsed.UtcDateTime
            : default;

        // The server's effective status already counts expiry, so the link is taken as eligible.
        return new ReaderTeacherLink
        {
            ReaderId = readerId,
            TeacherId = teacherId,
            TeacherEmail = string.IsNullOrWhiteSpace(teacherEmail) ? null! : teacherEmail,
            DisplayName = string.IsNullOrWhiteSpace(teacherName) ? teacherEmail ?? string.Empty : teacherName,
            Caption = string.IsNullOrWhiteSpace(caption) ? null : caption,
            Status = effectiveStatus,
            IsEligible = true,
            AcceptedAt = grantedAt == default ? null : grantedAt,
        };
    }

    /// <summary>
    /// Throw <see cref="OfflineActionException"/> when the Supabase client's websocket isn't
    /// connected — used to gate every path so the UI can offer a clear "retry when online"
    /// message rather than hanging on an RPC that never resolves.
    /// </summary>
    private void RequireOnline()
    {
        // A null socket counts as offline. Only the Realtime websocket is checked, so requests are
        // refused whenever it is closed, even if HTTP would get through.
        if (_supabase.Realtime.Socket?.IsConnected != true)
        {
            throw new OfflineActionException();
        }
    }

    /// <summary>
    /// PostgREST returns the RPC's UUID return as the literal content string. Some servers wrap
    /// it in quotes; strip them before parsing. Falling through to <see cref="Guid.Empty"/>
    /// keeps the no-result success path silent without rejecting the grant for an unexpected shape.
    /// </summary>
    private static Guid ParseUuidFromRpcContent(string? content)
    {
        if (string.IsNullOrWhiteSpace(content)) return Guid.Empty;
        // Strips surrounding double quotes, so a JSON string body parses the same as the bare UUID
        // text.
        string trimmed = content.Trim().Trim('"');
        return Guid.TryParse(trimmed, out Guid result) ? result : Guid.Empty;
    }

    /// <summary>
    /// Convert an RPC error with the canonical <c>not_allowed</c> ErrorToken into the strongly-typed
    /// <see cref="ReaderAccessGrantPermissionDeniedException"/> so the UI can render a useful
    /// message instead of a stack trace. Any other failure becomes an
    /// <see cref="InvalidOperationException"/> carrying the server message.
    /// </summary>
    private void SurfaceRpcError(BaseResponse response, string fallback)
    {
        // No ErrorResponse means success. Nothing else in the response is inspected.
        if (response.ErrorResponse is null) return;
        if (string.Equals(response.ErrorResponse.ErrorToken, NotAllowedToken, StringComparison.Ordinal))
            throw new ReaderAccessGrantPermissionDeniedException(NotAllowedMessage);
        // fallback names the RPC in the message, e.g. "Supabase called zr_get_reader_teacher_links
        // failed: <server message>".
        throw new InvalidOperationException($"Supabase {fallback} failed: {response.ErrorResponse.Message}");
    }
}
