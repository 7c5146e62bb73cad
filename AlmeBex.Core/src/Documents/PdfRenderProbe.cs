/*
 * Holds fixed string codes: six per-item statuses, three overall verdicts, and one tag string for
 * the probe's output.
 */
namespace AlmeBex.Core.Documents;

public static class PdfRenderProbe
{
    public const string StatusOk = "ok";
    public const string StatusMismatch = "size-mismatch";
    public const string StatusBlank = "not-painted";
    public const string StatusOffset = "wrong-scale";
    public const string StatusError = "render-error";
    public const string StatusMissing = "not-measured";
    /// <summary>
    /// Verdicts are upper-case, unlike the lower-case hyphenated status codes.
    /// </summary>
    public const string VerdictPass = "PASS";
    public const string VerdictFail = "FAIL";
    public const string VerdictInconclusive = "INCONCLUSIVE";
    public const string Tag = "ZR-1395 PDF-RENDER-PROBE";
}
