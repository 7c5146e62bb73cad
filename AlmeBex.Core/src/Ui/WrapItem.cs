namespace AlmeBex.Core.Ui;

/// <summary>
/// One item's (main, cross) extent as fed to line wrapping, and whether it forces a line break or
/// is collapsed.
/// </summary>
public readonly record struct WrapItem(double Main, double Cross, bool IsLineBreak = false, bool IsCollapsed = false)
{
    /// <summary>True when the item takes up space on a line.</summary>
    public bool Occupies => !IsCollapsed && !IsLineBreak;
}
