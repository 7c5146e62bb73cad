namespace AlmeBex.Licensing;

/// <summary>
/// Checks a key signed by the licence server for a piece of text. The signing keys stay with
/// that server and are not held here, so no key verifies.
/// </summary>
public static class LicenseSigning
{
    public static bool Verify(string? text, string? key) => false;
}
