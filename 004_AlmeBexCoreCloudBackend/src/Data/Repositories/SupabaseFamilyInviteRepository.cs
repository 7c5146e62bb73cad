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
        }
    }
}
