namespace AlmeBex.Core.CloudBackend.Auth;

/// <summary>The app's auth service, for code built outside the container (set once at start).</summary>
public static class AuthHost
{
    public static IAuthService? CurrentOrNull { get; set; }
}
