using AlmeBex.Core.Models;

namespace AlmeBex.Core.Documents.Fonts;

/// <summary>
/// Splits text into runs on font boundaries.
/// </summary>
public static class FontRunSplitter
{
  /// <summary>
  /// One stretch of the text, all drawn in the single font face Face.
  /// </summary>
  public readonly record struct FontRun(FontFace Face, string Text);
}
