namespace AlmeBex.Core.Documents;

/// <summary>
/// Facts read from a JPEG's bytes: exact dimensions, the SOF component count,
/// and whether the bytes are a baseline or progressive DCT stream a PDF can
/// embed untouched. Lossless/arithmetic streams report false, and a raster
/// PDF page backs them up instead.
/// </summary>
public readonly record struct JpegInfo(int Width, int Height, int Components, bool CanEmbedInPdf);
