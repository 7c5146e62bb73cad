namespace AlmeBex.Core.Documents;

/// <summary>
/// The page-height slices a tall composed report is tiled into, and the keep-together zones
/// that mark blocks which must not straddle a page boundary.
/// </summary>
public static class ReportPagination
{
  /// <summary>
  /// A band of the report: Height tall, starting OffsetY down from its top.
  /// </summary>
  public readonly record struct PageSlice(int OffsetY, int Height);

  public readonly record struct KeepTogetherZone(int Top, int Bottom);
}
