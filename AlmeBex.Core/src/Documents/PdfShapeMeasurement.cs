namespace AlmeBex.Core.Documents;

/// <summary>
/// Fixture-free geometry checks for the embedded PDF page shape, read back in
/// PDF user space: a top-down bitmap is folded 180 degrees before inspection,
/// matching the Windows composer's flip, so failures name the frame by margin
/// edge rather than by pre-transform pixel rows.
/// </summary>
public readonly record struct PdfShapeMeasurement(
    string Name,
    int BitmapWidth,
    int BitmapHeight,
    bool CornersPainted,
    bool CentreClear,
    string? Error = null);
