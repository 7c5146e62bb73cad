namespace AlmeBex.Core.CloudBackend.Worksheets;

public static class WorksheetPageLimits
{
    /// <summary>The most pages one worksheet session holds.</summary>
    public const int MaxPages = 8;
}
