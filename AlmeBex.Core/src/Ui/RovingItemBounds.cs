namespace AlmeBex.Core.Ui;

/// <summary>
/// A flattened item's laid-out extent, in device-independent points, with its bottom edge and centre.
/// </summary>
public readonly record struct RovingItemBounds(double Left, double Top, double Width, double Height)
{
    /// <summary>
    /// Example: Top 10 and Height 30 give Bottom 40.
    /// </summary>
    public double Bottom
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get => Top + Height;
    }

    /// <summary>
    /// No rounding: Left 10 and Width 5 give CentreX 12.5.
    /// </summary>
    public double CentreX
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get => Left + Width / 2;
    }

    public double CentreY
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get => Top + Height / 2;
    }
}
