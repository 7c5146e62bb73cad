namespace AlmeBex.Core.Documents.Vector;

/// <summary>Measures shared by the vector documents.</summary>
public static class VectorTypography
{
    /// <summary>The writing area's width on an A4 page, in points.</summary>
    public const double CjkPageWidth = 500.0;

    /// <summary>Writing-grid squares across that width: 20-point squares.</summary>
    public const int WritingGridColumns = 25;
}
