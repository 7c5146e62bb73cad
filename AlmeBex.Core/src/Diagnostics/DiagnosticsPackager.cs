namespace AlmeBex.Core.Diagnostics;

public static class DiagnosticsPackagePlanner
{
}

/// <summary>Packages diagnostics files into a ZIP bundle with a manifest.</summary>
public static class DiagnosticsPackager
{
  /// <summary>
  /// The manifest is stored in the ZIP bundle under this entry name.
  /// </summary>
  public const string ManifestEntryName = "manifest.txt";
}
