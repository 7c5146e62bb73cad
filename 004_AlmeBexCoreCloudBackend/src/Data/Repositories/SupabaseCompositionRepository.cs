using Microsoft.Extensions.Logging;
using Supabase.Postgrest;
using Supabase.Postgrest.Models;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Composition;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories
{
    /// <summary>
    /// Cloud writer for the Composition Analyzer.
    /// </summary>
    public sealed class SupabaseCompositionRepository : ICompositionRepository
    {
        private readonly Supabase.Client _supabase;
        private readonly IAuthService _auth;
        private readonly ILogger<SupabaseCompositionRepository> _logger;

        /// <summary>
        /// Only stores the injected client, auth service and logger. No request or session work
        /// happens here, so construction never reaches the network.
        /// </summary>
        public SupabaseCompositionRepository(Supabase.Client supabase, IAuthService auth, ILogger<SupabaseCompositionRepository> logger)
        {
            _supabase = supabase;
            _auth = auth;
            _logger = logger;
        }
    }
}
