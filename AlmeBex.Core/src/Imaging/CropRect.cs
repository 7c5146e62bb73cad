namespace AlmeBex.Core.Imaging;

/// <summary>
/// An axis-aligned rectangle in natural image pixel space.
/// X runs left to right and Y top to bottom.
/// Width and Height are positive whenever the rect names a real selection, while an empty rect names no crop at all.
/// </summary>
public readonly record struct CropRect(double X, double Y, double Width, double Height)
{
    /// <summary>The no-crop rect.</summary>
    public static readonly CropRect Empty = new(0, 0, 0, 0);

    /// <summary>The pixel column immediately past the rectangle's right edge.</summary>
    public double Right => X + Width;

    /// <summary>The pixel row immediately past the rectangle's bottom edge.</summary>
    public double Bottom => Y + Height;

    /// <summary>The pixel column at the mid-point of the rectangle's horizontal extent.</summary>
    public double CentreX => X + (Width / 2.0);

    /// <summary>The pixel row at the mid-point of the rectangle's vertical extent.</summary>
    public double CentreY => Y + (Height / 2.0);

    /// <summary>Whether the rectangle lacks a positive extent on either axis and so names no crop at all.</summary>
    public bool IsEmpty => Width <= 0 || Height <= 0;

    /// <summary>Whether a rect normalised to the image (0 to 1) covers the whole image.</summary>
    public bool IsFullImage => X <= 0 && Y <= 0 && Right >= 1 && Bottom >= 1;
}
