/*
 * Immutable record of an identity token with an optional full name that defaults to null.
 */
namespace AlmeBex.Core.CloudBackend.Auth;

public sealed record NativeAppleCredential(string IdentityToken, string? FullName = null) { }
