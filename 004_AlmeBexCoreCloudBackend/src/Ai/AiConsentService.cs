using System;
using Microsoft.Extensions.Logging;
using Supabase;
using AlmeBex.Core.Ai;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data;

namespace AlmeBex.Core.CloudBackend.Ai;

/// <summary>
/// Hosted implementation of <see cref="IAiConsentGate" />.
/// </summary>
public sealed class AiConsentService : IAiConsentService, IAiConsentGate
{
    private readonly Client _supabase;
    private readonly IAuthService _auth;
    private readonly ILogger<AiConsentService> _logger;
    private readonly IAiConsentCache _cache;

    /// <summary>
    /// Volatile so Source can be read without taking the apply lock.
    /// </summary>
    private volatile AiConsentSource _source;

    private long _operationSequence;
    private long _lastAppliedSequence;
    private readonly object _applyGate = new();
    private System.Guid? _stateFamilyId;
    private bool _stateFromServer;

    public AiConsentService(Client supabase, IAuthService auth, ILogger<AiConsentService> logger,
        IAiConsentCache? cache = null)
    {
        _supabase = supabase;
        _auth = auth;
        _logger = logger;
        _cache = cache ?? new NullAiConsentCache();

        var (consent, family) = _cache.Load();
        // Only a cached Allowed or Denied yields a cached source; anything else starts as Unknown.
        _source = consent switch
        {
            AiConsentState.Allowed => AiConsentSource.CachedAllowed,
            AiConsentState.Denied => AiConsentSource.CachedDenied,
            _ => AiConsentSource.Unknown,
        };
        _stateFamilyId = family;
        // Any known cached state is marked as from the server; only Unknown is not.
        _stateFromServer = consent != AiConsentState.Unknown;
    }

    public AiConsentSource Source => _source;

    public event EventHandler? Changed;

    /// <summary>
    /// Re-raises with this service as sender, so subscribers never see the inner sender or its
    /// arguments.
    /// </summary>
    private void OnChanged(object? _, EventArgs __) => Changed?.Invoke(this, EventArgs.Empty);
}
