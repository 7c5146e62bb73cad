namespace AlmeBex.Core.Editing;

/// <summary>
/// Canonical page-text source provenance labels, one definition for every
/// surface (DRY): the workers' own streams/sidecars (claude/google), the
/// device engines (azure/device), local OCR and the embedded PDF text layer.
/// </summary>
public static class PageTextSources
{
    /// <summary>
    /// These exact lowercase strings are what gets stamped. Renaming one changes the label newly
    /// stamped pages carry.
    /// </summary>
    public const string Claude = "claude";
    public const string Google = "google";
    public const string Azure = "azure";
    public const string Device = "device";

    /// <summary>
    /// PdfText appears in All but not in OcrEngines, so embedded text never counts toward the
    /// Simplified verdict.
    /// </summary>
    public const string RapidOcr = "rapidocr";
    /// <summary>Embedded PDF text layer extraction on Windows.</summary>
    public const string PdfText = "pdf_text";

    // The sweep's trusted set. azure/device sit outside it because their text
    // already simplifies script, which would forge the Simplified verdict on a
    // page whose recorded strokes are Traditional; exact labels, never a
    // substring test.
    private static readonly IReadOnlyList<string> ocrEngines = [Claude, Google, RapidOcr];
    /// <summary>
    /// Must list every constant above. A label missing here is absent from All.
    /// </summary>
    private static readonly IReadOnlyList<string> all =
        [Claude, Google, Azure, Device, RapidOcr, PdfText];

    /// <summary>The producers the Simplified verdict trusts.</summary>
    public static IReadOnlyList<string> OcrEngines { get; } = ocrEngines;

    /// <summary>
    /// Every label the app's own code may stamp. Source is required so
    /// non-text workers state their producer instead of faking one of these
    /// labels.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = all;
}
