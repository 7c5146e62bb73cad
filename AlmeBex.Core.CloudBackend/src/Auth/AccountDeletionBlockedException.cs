/*
 * Exception whose message and Reason both carry the reason string given at construction.
 */
namespace AlmeBex.Core.CloudBackend.Auth;

public sealed class AccountDeletionBlockedException : Exception
{
    public AccountDeletionBlockedException(string reason) : base($"The account can't be deleted this way: {reason}") => Reason = reason;

    public string Reason { get; }
}
