/*
 * Declares a static class with no members, state or methods.
 */
namespace AlmeBex.Core.CloudBackend.Auth;

public static class OfflineIdentityResolver
{
}
