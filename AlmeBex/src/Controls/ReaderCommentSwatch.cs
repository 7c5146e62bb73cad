/*
 * Defines a fixed palette of named comment-card colours as static record instances, each pairing a
 * name with an ARGB colour, and turns any of them into a XAML brush on demand. Because it is a
 * record, two swatches compare equal when both their name and their colour match.
 */
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace AlmeBex.Controls;

/// <summary>A colour a comment card can be written on in the comment editor.</summary>
public sealed record ReaderCommentSwatch(string Name, Color Color)
{
    /// <summary>
    /// An alpha of 0 makes Default fully transparent, so a card on it shows whatever lies behind
    /// it; every other swatch here uses alpha 255 and is fully opaque.
    /// </summary>
    public static ReaderCommentSwatch Default { get; } = new("Default", Color.FromArgb(0, 0, 0, 0));
    public static ReaderCommentSwatch Amber { get; } = new("Amber", Color.FromArgb(255, 255, 224, 130));
    public static ReaderCommentSwatch Rose { get; } = new("Rose", Color.FromArgb(255, 248, 187, 208));
    public static ReaderCommentSwatch Sage { get; } = new("Sage", Color.FromArgb(255, 200, 222, 196));
    public static ReaderCommentSwatch Sky { get; } = new("Sky", Color.FromArgb(255, 179, 222, 245));
    public static ReaderCommentSwatch Lavender { get; } = new("Lavender", Color.FromArgb(255, 215, 205, 240));
    public static ReaderCommentSwatch Coral { get; } = new("Coral", Color.FromArgb(255, 255, 196, 176));
    public static ReaderCommentSwatch Lilac { get; } = new("Lilac", Color.FromArgb(255, 230, 206, 236));
    public static ReaderCommentSwatch Clay { get; } = new("Clay", Color.FromArgb(255, 222, 196, 170));
    public static ReaderCommentSwatch Mist { get; } = new("Mist", Color.FromArgb(255, 226, 232, 236));
    public static ReaderCommentSwatch Ivory { get; } = new("Ivory", Color.FromArgb(255, 255, 250, 235));
    public static ReaderCommentSwatch Slate { get; } = new("Slate", Color.FromArgb(255, 176, 190, 197));
    public static ReaderCommentSwatch Ink { get; } = new("Ink", Color.FromArgb(255, 96, 110, 140));

    /// <summary>
    /// Builds a new SolidColorBrush on every read instead of caching one, so each access returns a
    /// separate brush instance for the swatch's colour.
    /// </summary>
    public Brush Brush => new SolidColorBrush(Color);
}
