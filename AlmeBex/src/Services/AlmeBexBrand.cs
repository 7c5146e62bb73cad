namespace AlmeBex.Services;

/// <summary>Resource keys of the brand brushes a reading scheme recolours.</summary>
internal static class AlmeBexBrand
{
    public const string BrandGroundColor = nameof(BrandGroundColor);
    public const string BrandSurfaceColor = nameof(BrandSurfaceColor);
    public const string BrandSurfaceEdgeColor = nameof(BrandSurfaceEdgeColor);
    public const string BrandPaperColor = nameof(BrandPaperColor);
    public const string BrandInkColor = nameof(BrandInkColor);
}
