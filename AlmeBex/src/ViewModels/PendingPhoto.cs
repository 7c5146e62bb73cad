using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml.Media;

namespace AlmeBex.ViewModels;

/// <summary>One attached page photo, held until we analyse the page.</summary>
public sealed partial class PendingPhoto : ObservableObject
{
    [ObservableProperty] private int _index;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Uri))] private ImageSource? _preview;

    /// <summary>The preview, under the name the spelling page's photo list binds.</summary>
    public ImageSource? Uri => Preview;

    /// <summary>The photo's name and description, as the student edits them.</summary>
    [ObservableProperty] private string _caption = "";
    [ObservableProperty] private string _altText = "";

    /// <summary>
    /// Starts as null despite its non-nullable type, so callers must assign it.
    /// </summary>
    public byte[] Bytes
    {
        get;
        set;
    } = null!;
}
