namespace AlmeBex.Core.Documents.Vector;

/// <summary>
/// Geometry over extracted <c>DocumentElement</c>s.
/// </summary>
public static class PdfElementTransform
{
}
