/*
 * Event payload whose Method string must be set in the initializer.
 */
namespace AlmeBex.Core.CloudBackend.Auth;

public sealed class InteractiveSignInEventArgs : EventArgs
{
    public InteractiveSignInEventArgs() { }

    public required string Method { get; init; }
}
