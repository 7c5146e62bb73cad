/*
 * Exception exposing a diagnostics string through a get-only property.
 */
namespace AlmeBex.Core.CloudBackend.Auth;

public sealed class ApplePresentationAnchorException : Exception
{
    public string Diagnostics { get; }
}
