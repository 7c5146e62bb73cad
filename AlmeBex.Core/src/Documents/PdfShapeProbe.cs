using System;
using System.Collections.Generic;
using System.Linq;
using AlmeBex.Core;

namespace AlmeBex.Core.Documents;

/// <summary>
/// A distorted page dimension that the PDF writer must get exactly right.
/// </summary>
public readonly record struct PdfShape(string Name, double WidthPt, double HeightPt);

/// <summary>
/// The single source of truth for the rendering probe's fixtures.
/// </summary>
public static class PdfShapeFixtures
{
    /// <summary>
    /// Each shape is stretched in one axis or extreme in size. For "tiny", the quarter inset of its
    /// 6 pt width is 1.5 pt.
    /// </summary>
    private static readonly IReadOnlyList<PdfShape> shapes =
    [
        new PdfShape("tall", 200.0, 600.0),
        new PdfShape("wide", 600.0, 200.0),
        new PdfShape("large", 3000.0, 2000.0),
        new PdfShape("tiny", 6.0, 200.0),
        new PdfShape("square_huge", 3200.0, 3200.0),
        new PdfShape("square_small", 100.0, 100.0),
    ];

    /// <summary>
    /// Both the verdict's canonical size and the block-island centre sample hang off the same quarter inset,
    /// so the two probes agree about where a "corner" is.
    /// </summary>
    public const double InsetFraction = 0.25;

    /// <summary>
    /// The verdict samples 2 px inside each inset corner, so its canonical size and its sample live in one
    /// coordinate system (`PdfShapeVerdict.CanonicalWidth`).
    /// </summary>
    public const int CornerSampleInset = 2;

    /// <summary>
    /// Every call hands back the same list instance.
    /// </summary>
    public static IReadOnlyList<PdfShape> All => shapes;
}

/// <summary>
/// A rendered page's size in points, measured at four inset corners, plus the centre islands.
/// </summary>
public sealed record PdfShapeVerdict(PdfShape Shape, int ExpectedWidth, int ExpectedHeight,
    int CanonicalWidth, int CanonicalHeight, PdfShapeMeasurement Measured, string Status)
{
    /// <summary>
    /// Status is compared case-sensitively, so these strings must match the ones the report tallies
    /// count.
    /// </summary>
    public bool Ok => Status == "ok";
    public bool PlatformLimited => Status == "platform_limited";
}

/// <summary>
/// The shared report shape: the tallies and the full verdict loop.
/// </summary>
public sealed record PdfRenderProbeReport(string Head, IReadOnlyList<PdfShapeVerdict> Verdicts, string InconclusiveReason)
{
    public int Mismatches => Verdicts.Count(v => v.Status == "mismatch");
    public int Blanks => Verdicts.Count(v => v.Status == "blank");
    public int Errors => Verdicts.Count(v => v.Status == "error");
    public int PlatformLimited => Verdicts.Count(v => v.PlatformLimited);
    /// <summary>
    /// Precedence runs error, then mismatch, then blank, then platform_limited. Blank wins only
    /// when every verdict is blank; a mix of blank and ok falls through to platform_limited or ok.
    /// An empty verdict list reports "ok".
    /// </summary>
    public string Verdict =>
        Errors > 0 ? "error"
        : Mismatches > 0 ? "mismatch"
        : Blanks > 0 && Blanks == Verdicts.Count ? "blank"
        : PlatformLimited > 0 ? "platform_limited"
        : "ok";
}
