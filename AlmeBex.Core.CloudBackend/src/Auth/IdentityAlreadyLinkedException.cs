/*
 * Exception exposing a provider name through a get-only property.
 */
namespace AlmeBex.Core.CloudBackend.Auth;

public sealed class IdentityAlreadyLinkedException : Exception
{
    public string ProviderName { get; }
}
