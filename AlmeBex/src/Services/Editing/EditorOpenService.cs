using AlmeBex.Core.Text;

namespace AlmeBex.Services.Editing;

/// <summary>
/// The book editor's costly first-open work, runnable ahead of the first open: building the OCR
/// engines (each probes its tool) and loading the character-composition table behind the editor's
/// character breakdowns. Both are the app's singletons, so what runs here the editor finds ready.
/// </summary>
public sealed class EditorOpenService(IOcrRouter ocrRouter, ICharacterCompositionService composition)
{
    /// <summary>Builds the OCR engines and loads the composition table; returns whether the table is available.</summary>
    public bool PreWarmClosetScan()
    {
        _ = ocrRouter.AnySupported;
        return composition.IsAvailable;
    }
}
