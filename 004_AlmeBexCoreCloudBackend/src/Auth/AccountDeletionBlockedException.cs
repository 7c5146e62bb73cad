namespace AlmeBex.Core.CloudBackend.Auth;

/// <summary>
/// Reason has no setter, so it can only be assigned during construction.
/// </summary>
public sealed class AccountDeletionBlockedException : Exception
{
    public string Reason { get; }
}
