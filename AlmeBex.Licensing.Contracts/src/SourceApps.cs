namespace AlmeBex.Licensing.Contracts;

/// <summary>Which app wrote a record (the <c>source_app</c> column).</summary>
public static class SourceApps
{
    public const string AlmeBexApp = "almebex";
}
