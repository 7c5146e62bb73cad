using ZenReerCore = global::AlmeBex.Core;   // alias to keep the namespace below in `AlmeBex.Services`

namespace AlmeBex.Services;

/// <summary>
/// Resolves the user's OCR engine preference to an <see cref="IOcrEngine"/> and runs it.
/// Selection mirrors the TTS preset pattern: the persisted
/// <see cref="OcrProvider"/> is the source of truth, and changes propagate to every
/// observer via <see cref="ZenReerCore.Services.System.Preferences.AppSettings.OcrProviderChanged"/>. When the
/// user picks <c>CloudVni</c> explicitly but the engine isn’t ready yet, the call
/// falls back to the device-native engine for that image rather than refusing it.
/// </summary>
public interface IOcrRouter
{
    /// <summary>Snapshot of every available engine, in display order.</summary>
    IReadOnlyList<OcrEngineOption> Engines { get; }

    /// <summary>The provider the user has picked. Setting it persists via AppSettings.</summary>
    OcrProvider SelectedProvider { get; set; }

    /// <summary>Engine instance for the currently selected provider.</summary>
    IOcrEngine Selected { get; }

    /// <summary>True if the user has selected a provider that the device + runtime supports.</summary>
    bool AnySupported { get; }

    /// <summary>
    /// Recognize a PNG tile and report which provider actually produced the text.
    /// Reports whether the user’s pick was honoured or whether the call fell
    /// back to the device-native engine — callers can surface a passing note in
    /// Review without re-trying.
    /// </summary>
    System.Threading.Tasks.Task<OcrRecognition> RecognizeWithProviderAsync(byte[] pngBytes, string language = "zh", System.Threading.CancellationToken ct = default);

    /// <summary>
    /// Per-provider engine instance. For engines that don’t support a given provider
    /// (e.g. <see cref="DeviceOcrEngine"/> with a CloudVni request), returns the
    /// device-native engine as a safe default — the caller checks
    /// <see cref="IOcrEngine.IsSupported"/> before trusting the result.
    /// </summary>
    IOcrEngine EngineFor(OcrProvider provider);
}
