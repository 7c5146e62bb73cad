/*
 * A static class whose only member is a private limit of 8.
 */
namespace AlmeBex.Core.CloudBackend.Auth;

public static class AuthFailure
{
    private const int MaxDepth = 8;
}
