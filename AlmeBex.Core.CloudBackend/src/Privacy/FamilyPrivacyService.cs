using Microsoft.Extensions.Logging;

using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Services;

using Supabase.Postgrest;
using Supabase.Postgrest.Responses;

using AlmeBex.Licensing.Contracts;

namespace AlmeBex.Core.CloudBackend.Privacy;

/// <summary>
/// Reads and writes the signed-in family's privacy setting in the backend,
/// caching the last value read.
/// </summary>
public sealed partial class FamilyPrivacyService : IFamilyPrivacyService
{
    private readonly Supabase.Client _supabase;
    private readonly IAuthService _auth;
    private readonly ILogger<FamilyPrivacyService> _logger;
    /// <summary>
    /// Null until a value has been read; afterwards holds the last value read from the backend.
    /// </summary>
    private bool? _cached;

    public FamilyPrivacyService(
        Supabase.Client supabase,
        IAuthService auth,
        ILogger<FamilyPrivacyService> logger)
    {
        _supabase = supabase;
        _auth = auth;
        _logger = logger;
    }
}
