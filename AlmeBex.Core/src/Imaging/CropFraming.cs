namespace AlmeBex.Core.Imaging;

/// <summary>
/// A zoom-and-pan framing inside a fixed crop window.
/// A scale of 1 leaves the content at its unzoomed size; values above 1 zoom in.
/// </summary>
public readonly record struct CropFraming(double Scale, double TranslateX, double TranslateY)
{
    /// <summary>The unzoomed, unpanned framing.</summary>
    public static readonly CropFraming Identity = new CropFraming(1.0, 0.0, 0.0);
}
