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

    private void OnEditClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: ReaderCommentRow row })
            Comments?.BeginEdit(row);
    }

    private void OnOpenReadingClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: ReaderCommentRow row })
            Comments?.RequestReading(row);
    }
}
