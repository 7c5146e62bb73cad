namespace AlmeBex.Core.Ui;

/// <summary>
/// One flexbox line's span within a host's laid-out item list: the range of items it holds, its
/// main extent, its cross thickness and the gap after it.
/// </summary>
public sealed record WrapLine(int Start, int End, double Extent, double Thickness, double GapAfter);
