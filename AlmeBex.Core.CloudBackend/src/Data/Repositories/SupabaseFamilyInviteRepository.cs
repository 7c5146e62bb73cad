/*
 * Lists pending family invites, either for the signed-in user's family or addressed to the
 * signed-in user's email, in both cases ordered soonest-expiring first. It also relays realtime
 * changes on the family_invites table as Changed events carrying FamilyInvite models. The
 * constructor registers the table subscription with the realtime gate, and each change payload is
 * converted in HandleRealtime. When the auth service has no family id or no email, the matching
 * query returns an empty list without contacting the database.
 */
using System;
using Microsoft.Extensions.Logging;
using Supabase.Realtime;
using Supabase.Realtime.PostgresChanges;
using Supabase.Postgrest;
using Supabase.Postgrest.Models;
using System.Text.Json.Serialization;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories
{
    /// <summary>
    /// Repository for family invitations. Listeners subscribe to Changed to hear about invite
    /// changes.
    /// </summary>
    public sealed class SupabaseFamilyInviteRepository : IFamilyInviteRepository
    {
        private readonly Supabase.Client _supabase;
        private readonly IAuthService _auth;
        private readonly ILogger<SupabaseFamilyInviteRepository> _logger;

        public SupabaseFamilyInviteRepository(Supabase.Client supabase, IAuthService auth, IRealtimeConnectionGate realtimeGate, ILogger<SupabaseFamilyInviteRepository> logger)
        {
            _supabase = supabase;
            _auth = auth;
            _logger = logger;
            // The lambda defers opening the channel until the gate runs it. Inserts, updates and
            // deletes are all routed to HandleRealtime.
            realtimeGate.SubscribeInBackground("family_invites",
                () => _supabase.From<SupabaseFamilyInviteRow>().On(PostgresChangesOptions.ListenType.All, HandleRealtime));
        }

        /// <summary>
        /// The family id comes from the auth service on each call and is compared as a string.
        /// </summary>
        public async Task<IReadOnlyList<FamilyInvite>> ListForCurrentFamilyAsync(CancellationToken ct = default)
        {
            var familyId = await _auth.GetFamilyIdAsync(ct);
            if (familyId is null) return [];
            var response = await _supabase.From<SupabaseFamilyInviteRow>()
                .Filter("family_id", Supabase.Postgrest.Constants.Operator.Equals, familyId.Value.ToString())
                .Filter("status", Supabase.Postgrest.Constants.Operator.Equals, "pending")
                .Order("expires_at", Supabase.Postgrest.Constants.Ordering.Ascending)
                .Get(ct);
            return response.Models.Select(r => r.ToModel()).ToList();
        }

        public async Task<IReadOnlyList<FamilyInvite>> GetPendingForMeAsync(CancellationToken ct = default)
        {
            var email = _auth.CurrentEmail;
            if (string.IsNullOrWhiteSpace(email)) return [];
            var response = await _supabase.From<SupabaseFamilyInviteRow>()
                .Filter("email", Supabase.Postgrest.Constants.Operator.ILike, email.Trim())
                .Filter("status", Supabase.Postgrest.Constants.Operator.Equals, "pending")
                .Order("expires_at", Supabase.Postgrest.Constants.Ordering.Ascending)
                .Get(ct);
            return response.Models.Select(r => r.ToModel()).ToList();
        }

        /// <summary>
        /// Payloads carry FamilyInvite models rather than raw rows.
        /// </summary>
        public event System.EventHandler<RepositoryChangedEventArgs<FamilyInvite>>? Changed;

        /// <summary>
        /// Signature matches the Realtime postgres-changes callback, taking the channel and the
        /// change payload.
        /// </summary>
        private void HandleRealtime(Supabase.Realtime.Interfaces.IRealtimeChannel sender, PostgresChangesResponse change)
        {
            // A delete event carries the row only in its old record, so OldModel is read for
            // deletes and Model for every other event.
            var row = change.Event == Supabase.Realtime.Constants.EventType.Delete
                ? change.OldModel<SupabaseFamilyInviteRow>()
                : change.Model<SupabaseFamilyInviteRow>();
            // A payload that produces no row raises no event.
            if (row is not null) Changed?.Invoke(this, new RepositoryChangedEventArgs<FamilyInvite>(change.Event, row.ToModel()));
        }
    }
}
