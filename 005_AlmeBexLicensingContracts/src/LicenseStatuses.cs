namespace AlmeBex.Licensing.Contracts;

public static class LicenseStatuses
{
    /// <summary>
    /// Changing a value needs every assembly using these consts rebuilt.
    /// </summary>
    public const string Active = "Active";
    public const string Suspended = "Suspended";
    public const string Revoked = "Revoked";
}
