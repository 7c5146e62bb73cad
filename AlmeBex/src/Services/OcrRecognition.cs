namespace AlmeBex.Services;

/// <summary>
/// A recognized piece of text plus the provenance the Review panel needs to
/// decide whether to surface a passing “native spike” nudge. Epic 5.5:
/// callers stop having to text-match strings — the router carries one explicit
/// fallback flag instead.
///
/// <para>
/// <see cref="Provider"/> is the engine that actually produced the text:
/// <c>null</c> when no engine was supported or every call failed; otherwise
/// either the user’s pick or, when it was unsupported, the device-native
/// engine the fallback used.
/// </para>
/// </summary>
public sealed record OcrRecognition(string Text, OcrProvider? Provider, bool FellBackToDevice = false)
{
    /// <summary>No engine ran — Text is empty and <see cref="Provider"/> is null.</summary>
    public static OcrRecognition Empty { get; } = new(string.Empty, Provider: null);
}
