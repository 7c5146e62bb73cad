using AlmeBex.Core.CloudBackend.Auth;

namespace AlmeBex.Core.CloudBackend.Editing;

/// <summary>Tells whoever shows a user's editing stats that an approval changed them.</summary>
public static class EditingStatsEvents
{
    /// <summary>Raised with the signed-in user's id (null when signed out or no auth was given).</summary>
    public static event Action<Guid?>? Invalidated;

    public static void InvalidateSelf(IAuthService? auth) => Invalidated?.Invoke(auth?.CurrentUserId);
}
