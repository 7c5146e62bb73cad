using Microsoft.UI.Xaml.Controls;

namespace AlmeBex.Controls;

/// <summary>A reading report's cover: shows the picked cover image as its content.</summary>
public sealed partial class ReadingCoverPicker : ContentControl
{
    /// <summary>The image shown as the cover, once one is picked.</summary>
    public Image? CoverImage => Content as Image;
}
