namespace AlmeBex.Model;

/// <summary>The book editor's page-image height limits, in pixels; a stored height of 0 or less means auto.</summary>
public static class CloudPageEditorState
{
    public const double MinImageHeight = 120;
    public const double MaxImageHeight = 1200;
    /// <summary>The one image height every page of a list book shows at.</summary>
    public const double ImageHeightWideList = 220;
    /// <summary>The fixed height that leaving auto height starts from.</summary>
    public const double DefaultImageHeight = 400;
    public const double ResizeKeyboardStep = 20;
}
