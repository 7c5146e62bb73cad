using System.Collections.Generic;

namespace AlmeBex.Core.Imaging;

/// <summary>
/// One erase stroke in natural image pixel space: the points the pointer passed over and the brush radius.
/// </summary>
public sealed record EraseMark(
    IReadOnlyList<ImagePoint> Points,
    double Radius);
