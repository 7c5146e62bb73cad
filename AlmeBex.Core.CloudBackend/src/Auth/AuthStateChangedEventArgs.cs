/*
 * Event payload with init-only signed-in and app-user flags and an optional user id.
 */
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Auth;

public class AuthStateChangedEventArgs : EventArgs
{
    public AuthStateChangedEventArgs() { }

    public bool IsSignedIn { get; init; }
    public bool HasAppUser { get; init; }
    public Guid? UserId { get; init; }
}
