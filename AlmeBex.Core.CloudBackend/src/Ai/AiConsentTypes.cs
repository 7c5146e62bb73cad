namespace AlmeBex.Core.CloudBackend.Ai;

/// <summary>The family's AI consent as the local cache holds it.</summary>
public enum AiConsentState
{
    Unknown,
    Allowed,
    Denied,
}

/// <summary>Where the consent the app currently acts on came from.</summary>
public enum AiConsentSource
{
    Unknown,
    CachedAllowed,
    CachedDenied,
    Server,
}

/// <summary>Survives restarts so the gate can answer before the server does.</summary>
public interface IAiConsentCache
{
    (AiConsentState State, Guid? FamilyId) Load();
    void Save(Guid familyId, AiConsentState state);
    void Clear();
}

/// <summary>A cache that keeps nothing.</summary>
public sealed class NullAiConsentCache : IAiConsentCache
{
    public (AiConsentState State, Guid? FamilyId) Load() => (AiConsentState.Unknown, null);
    public void Save(Guid familyId, AiConsentState state) { }
    public void Clear() { }
}
