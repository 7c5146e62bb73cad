using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace AlmeBex.Core.Ui;

/// <summary>Which setters of the framework's text styles the type scale resizes.</summary>
public static class FrameworkTextStyleSetterPolicy
{
    /// <summary>The font-size setters of text blocks, rich text blocks and controls.</summary>
    public static bool IsScalableTextSetter(Setter setter) =>
        setter.Property == TextBlock.FontSizeProperty
        || setter.Property == RichTextBlock.FontSizeProperty
        || setter.Property == Control.FontSizeProperty;
}
