using System.Runtime.CompilerServices;

namespace AlmeBex.Core.Documents;

/// <summary>
/// Shared A4 portrait page geometry for embedded PDF engines. The Windows
/// composer and its PDF-shape verifier both draw and measure against these
/// edges, in PDF user space after the top-down bitmap is folded into it.
/// </summary>
public static class PdfPageLayout
{
    /// <summary>A4 width, 210 mm in PDF points.</summary>
    public const double PageWidthPt = 595.28;

    /// <summary>A4 height, 297 mm in PDF points.</summary>
    public const double PageHeightPt = 841.89;

    /// <summary>Left and right page edge inset.</summary>
    public const double MarginPt = 28;

    /// <summary>Footer text block height drawn inside the bottom margin.</summary>
    public const double FooterHeightPt = 20;

    /// <summary>Gap between content and footer text.</summary>
    public const double FooterGapPt = 8;

    /// <summary>Top caption band reserved above artwork.</summary>
    public const double HeaderHeightPt = 24;

    /// <summary>Gap between header caption (when drawn) and content.</summary>
    public const double HeaderGapPt = 10;

    /// <summary>Thickness of vector top and bottom frame rules.</summary>
    public const double RuleThicknessPt = 0.5;

    /// <summary>
    /// Device surface capture width in serializer units
    /// (<see cref="WorkbenchMetrics.MaxTileWidthUnits"/>): the capture width
    /// and the cover and pass frame measurement share this basis.
    /// </summary>
    public const double CanonicalCaptureWidthUnits = 760;

    /// <summary>Points per capture unit: the capture width spans the content width.</summary>
    public static double PointsPerUnit => ContentWidthPt / CanonicalCaptureWidthUnits;

    /// <summary>Usable artwork width between margins.</summary>
    public static double ContentWidthPt { [MethodImpl(MethodImplOptions.NoInlining)] get; } =
        PageWidthPt - (2 * MarginPt);

    /// <summary>PDF y below which artwork sits (clears the header band).</summary>
    public static double ContentTopPt { [MethodImpl(MethodImplOptions.NoInlining)] get; } =
        PageHeightPt - MarginPt - HeaderHeightPt - HeaderGapPt;

    /// <summary>
    /// PDF baseline for the header text and its clearing rule, above the
    /// artwork top margin, so header and artwork never overlap: the Windows
    /// draw position derives from this baseline, so the engines cannot drift.
    /// </summary>
    public static double HeaderBottomPt { [MethodImpl(MethodImplOptions.NoInlining)] get; } =
        ContentTopPt + HeaderGapPt;

    /// <summary>PDF y above which the footer gap sits.</summary>
    public static double ContentBottomPt { [MethodImpl(MethodImplOptions.NoInlining)] get; } =
        MarginPt + FooterHeightPt + FooterGapPt;

    /// <summary>Artwork height between the content margins.</summary>
    public static double ContentHeightPt { [MethodImpl(MethodImplOptions.NoInlining)] get; } =
        ContentTopPt - ContentBottomPt;

    /// <summary>Distance from the page top to the artwork top margin.</summary>
    public static double ContentTopFromTopPt { [MethodImpl(MethodImplOptions.NoInlining)] get; } =
        PageHeightPt - ContentTopPt;

    /// <summary>Distance from the page top to the artwork bottom margin.</summary>
    public static double ContentBottomFromTopPt { [MethodImpl(MethodImplOptions.NoInlining)] get; } =
        PageHeightPt - ContentBottomPt;

    /// <summary>Distance from the page top to the header's top edge.</summary>
    public static double HeaderTopFromTopPt { [MethodImpl(MethodImplOptions.NoInlining)] get; } =
        ContentTopFromTopPt - HeaderGapPt - HeaderHeightPt;

    /// <summary>Distance from the page top to the footer's top edge.</summary>
    public static double FooterTopFromTopPt { [MethodImpl(MethodImplOptions.NoInlining)] get; } =
        PageHeightPt - MarginPt - FooterHeightPt;
}
