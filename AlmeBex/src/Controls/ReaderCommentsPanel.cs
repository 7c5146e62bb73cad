using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using AlmeBex.ViewModels;

namespace AlmeBex.Controls;

public sealed partial class ReaderCommentsPanel : UserControl
{
    /// <summary>The comments shown, with their composer.</summary>
    public static readonly DependencyProperty CommentsProperty =
        DependencyProperty.Register(nameof(Comments), typeof(ReaderCommentsSession), typeof(ReaderCommentsPanel), new PropertyMetadata(null));

    public ReaderCommentsPanel()
    {
        // This must run before any x:Bind or named element is used.
        InitializeComponent();
    }

    public ReaderCommentsSession? Comments
    {
        get => (ReaderCommentsSession?)GetValue(CommentsProperty);
        set => SetValue(CommentsProperty, value);
    }

    /// <summary>The comments the panel's handlers work on.</summary>
    private ReaderCommentsSession? Sessions => Comments;

    /// <summary>Deletes and restores go through the session's repository.</summary>
    private ReaderCommentsSession CommentsSession => Comments!;

    /// <summary>The reading the comments are on; null when the panel has none.</summary>
    private Guid? OwnerReadingId => Comments?.ReadingId;

    /// <summary>Raised with the reading to open; the host page closes and navigates.</summary>
    public event Action<Guid>? OpenReadingRequested;
}
