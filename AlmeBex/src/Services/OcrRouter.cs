/*
 * Chooses an OCR engine from the injected ones and runs it. It uses the selected provider if one
 * is registered, else the Apple engine, else the first engine. If that choice can't run, it swaps
 * in a supported Apple engine.
 */
namespace AlmeBex.Services;

/// <summary>
/// Runs the picked OCR engine among those registered, falling back to the device-native engine
/// (<see cref="OcrProvider.Apple"/>) when the pick is missing or unsupported.
/// </summary>
public sealed class OcrRouter(IEnumerable<IOcrEngine> engines) : IOcrRouter
{
    private readonly IReadOnlyList<IOcrEngine> _engines = engines.ToList();

    public IReadOnlyList<OcrEngineOption> Engines =>
        _engines.Select(e => new OcrEngineOption(e.Provider, e.DisplayName, e.IsSupported, e.UnsupportedReason)).ToList();

    public OcrProvider SelectedProvider { get; set; } = OcrProvider.Apple;

    public IOcrEngine Selected => EngineFor(SelectedProvider);

    public bool AnySupported => _engines.Any(e => e.IsSupported);

    /// <summary>
    /// At least one engine must be registered, because the last step indexes the list.
    /// </summary>
    public IOcrEngine EngineFor(OcrProvider provider) =>
        _engines.FirstOrDefault(e => e.Provider == provider)
        ?? _engines.FirstOrDefault(e => e.Provider == OcrProvider.Apple)
        ?? _engines[0];

    public async Task<OcrRecognition> RecognizeWithProviderAsync(byte[] pngBytes, string language = "zh", CancellationToken ct = default)
    {
        var engine = Selected;
        // This is computed before any swap. It is true when the selected provider had no engine or
        // its engine is unsupported.
        var fellBack = engine.Provider != SelectedProvider || !engine.IsSupported;
        if (!engine.IsSupported)
            engine = _engines.FirstOrDefault(e => e.IsSupported && e.Provider == OcrProvider.Apple) ?? engine;
        // With no supported engine, and also when recognition reports failure, the caller gets
        // OcrRecognition.Empty.
        if (!engine.IsSupported) return OcrRecognition.Empty;
        var result = await engine.RecognizeTextAsync(pngBytes, ct, [language]);
        return result.Success ? new OcrRecognition(result.Text, engine.Provider, fellBack) : OcrRecognition.Empty;
    }
}
