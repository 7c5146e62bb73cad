namespace AlmeBex.Services;

/// <summary>Sizes of the print render.</summary>
internal static class PrintExport
{
    /// <summary>
    /// The print canvas width in effective pixels: the report's canonical capture width, which
    /// spans the page's content width.
    /// </summary>
    public const double PrintCanvasEpx = ReportCaptureLayout.CanonicalWidthEpx;
}
