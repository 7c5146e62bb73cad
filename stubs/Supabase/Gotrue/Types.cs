// Stands in for the Supabase.Gotrue types (gotrue-csharp): session, user, auth states, options, persistence and errors.
namespace Supabase.Gotrue
{
    public class User
    {
        public string? Id { get; set; }
        public string? Email { get; set; }
        public DateTime CreatedAt { get; set; }
        public Dictionary<string, object> UserMetadata { get; set; } = [];
        public List<UserIdentity> Identities { get; set; } = [];
    }

    public class UserIdentity
    {
        public string? Id { get; set; }
        public string? IdentityId { get; set; }
        public string? UserId { get; set; }
        public string? Provider { get; set; }
        public Dictionary<string, object> IdentityData { get; set; } = [];
        public DateTime CreatedAt { get; set; }
    }

    public class Session
    {
        public string? AccessToken { get; set; }
        public string? RefreshToken { get; set; }
        public string? TokenType { get; set; } = "bearer";
        public long ExpiresIn { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public User? User { get; set; }

        public DateTime ExpiresAt() => CreatedAt.AddSeconds(ExpiresIn);

        public bool Expired() => ExpiresAt() < DateTime.UtcNow;
    }

    public class UserAttributes
    {
        public string? Email { get; set; }
        public string? Password { get; set; }
        public Dictionary<string, object>? Data { get; set; }
    }

    public class SignUpOptions
    {
        public Dictionary<string, object>? Data { get; set; }
    }

    public class SignInWithPasswordlessEmailOptions(string email)
    {
        public string Email { get; set; } = email;
        public bool ShouldCreateUser { get; set; } = true;
    }

    public class PasswordlessSignInState
    {
    }

    public static class Constants
    {
        public enum AuthState { SignedIn, SignedOut, UserUpdated, PasswordRecovery, TokenRefreshed, Shutdown }

        public enum EmailOtpType { Signup, Invite, MagicLink, Recovery, EmailChange, Email }

        public enum SignOutScope { Global, Local, Others }
    }
}

namespace Supabase.Gotrue.Interfaces
{
    public interface IGotrueClient<TUser, TSession> where TUser : User where TSession : Session
    {
        delegate void AuthEventHandler(IGotrueClient<TUser, TSession> sender, Constants.AuthState stateChanged);

        TSession? CurrentSession { get; }
        TUser? CurrentUser { get; }
        void AddStateChangedHandler(AuthEventHandler authEventHandler);
        void RemoveStateChangedHandler(AuthEventHandler authEventHandler);
        void NotifyAuthStateChange(Constants.AuthState stateChanged);
    }

    /// <summary>Where the client keeps its session between runs; called on sign-in, refresh and sign-out.</summary>
    public interface IGotrueSessionPersistence<TSession> where TSession : Session
    {
        void SaveSession(TSession session);
        void DestroySession();
        TSession? LoadSession() => null;
    }
}

namespace Supabase.Gotrue.Exceptions
{
    public static class FailureHint
    {
        public enum Reason
        {
            Unknown, UserEmailNotConfirmed, UserBadMultiple, UserBadPassword, UserBadLogin, UserBadEmailAddress,
            UserMissingInformation, UserAlreadyRegistered, UserTooManyRequests, InvalidRefreshToken, ExpiredRefreshToken, NoSessionFound,
        }
    }

    public class GotrueException(string? message, FailureHint.Reason reason = FailureHint.Reason.Unknown, Exception? innerException = null)
        : Exception(message, innerException)
    {
        public FailureHint.Reason Reason { get; } = reason;
        public int StatusCode { get; set; }
        public string? Content { get; set; }
        public HttpResponseMessage? Response { get; set; }
    }
}
