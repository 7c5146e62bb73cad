namespace AlmeBex.Core.Desktop;

/// <summary>
/// The startup log the shell writes before its own logger exists.
/// </summary>
public static class EarlyStartupLog
{
  public const string FileName = "early-startup.log";
  /// <summary>
  /// 64 * 1024 = 65,536 bytes, the size limit for this log.
  /// </summary>
  public const int MaxBytes = 64 * 1024;
  public const int MaxDrainedLines = 20;
}
