namespace AlmeBex.Core.Imaging;

/// <summary>The EXIF orientation: the corner where the stored image's first pixel belongs.</summary>
public enum ExifOrigin
{
    TopLeft = 1,
    TopRight,
    BottomRight,
    BottomLeft,
    LeftTop,
    RightTop,
    RightBottom,
    LeftBottom,
}
