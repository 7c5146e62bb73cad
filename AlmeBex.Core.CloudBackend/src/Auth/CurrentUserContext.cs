using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Auth;

/// <summary>
/// Resolves identity from the live Supabase session and the cached app_user.
/// UserId / FamilyId / Role return Guid.Empty / Visitor when there is no session
/// — repositories must check IsAuthenticated and skip remote work in that case.
/// </summary>
public sealed class CurrentUserContext : ICurrentUserContext
{
    private readonly IAuthService _auth;

    public CurrentUserContext(IAuthService auth) => _auth = auth;

    /// <summary>
    /// Guid.Empty without a session. A signed-in user with no cached app_user still gets a real
    /// UserId, but an Empty FamilyId and the Visitor role.
    /// </summary>
    public Guid UserId => _auth.CurrentAuthUserId ?? Guid.Empty;
    /// <summary>
    /// FamilyId and Role read the cache separately, so a cache change between reads can mix values
    /// from two app_user states.
    /// </summary>
    public Guid FamilyId => _auth.CurrentUser?.FamilyId ?? Guid.Empty;
    public UserRole Role => _auth.CurrentUser?.Role ?? UserRole.Visitor;
    public bool IsAuthenticated => _auth.IsAuthenticated;
}
