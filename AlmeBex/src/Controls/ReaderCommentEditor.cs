using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using AlmeBex.Services;
using AlmeBex.ViewModels;

namespace AlmeBex.Controls;

/// <summary>
/// A dialog for writing and editing comments on a copy of the panel's session: pick a comment to edit (or
/// none to add one), write it on a chosen card colour, and save through the session's own commands.
/// </summary>
public sealed class ReaderCommentEditor
{
    private readonly ReaderCommentsSession _session;
    private readonly IReadOnlyList<ReaderCommentSwatch> _swatches;

    public ReaderCommentEditor(ReaderCommentsSession session, IReadOnlyList<ReaderCommentSwatch> swatches)
    {
        _session = session;
        _swatches = swatches;
    }

    /// <summary>Opens the editor on the main window; it closes itself on save or close.</summary>
    public void Show()
    {
        var body = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 120, Padding = new Thickness(12) };
        body.SetBinding(TextBox.TextProperty, new Binding { Source = _session, Path = new PropertyPath(nameof(ReaderCommentsSession.NewBody)), Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });

        var comments = new ComboBox { PlaceholderText = "New comment", DisplayMemberPath = nameof(ReaderCommentRow.Body), HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var row in _session.Rows.Where(r => r.CanEdit)) comments.Items.Add(row);
        comments.SelectionChanged += (_, _) =>
        {
            if (comments.SelectedItem is ReaderCommentRow row) _session.BeginEdit(row);
        };

        var colours = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        foreach (var swatch in _swatches)
        {
            var pick = new Button { Width = 28, Height = 28, MinWidth = 0, Padding = new Thickness(0), Background = swatch.Brush };
            ToolTipService.SetToolTip(pick, swatch.Name);
            pick.Click += (_, _) => body.Background = swatch.Brush;
            colours.Children.Add(pick);
        }

        var error = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = 0.8 };
        error.SetBinding(TextBlock.TextProperty, new Binding { Source = _session, Path = new PropertyPath(nameof(ReaderCommentsSession.ErrorMessage)) });

        var dialog = new ContentDialog
        {
            Title = "Reader comments",
            Content = new StackPanel { Spacing = 12, MinWidth = 360, Children = { comments, colours, body, error } },
            PrimaryButtonText = "Save",
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = AlmeBex.MainWindow.Instance?.Content?.XamlRoot,
        };
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // The dialog stays open while saving and after a failure, so the text is not lost.
            var deferral = args.GetDeferral();
            await _session.SubmitCommand.ExecuteAsync(null);
            args.Cancel = _session.ErrorMessage is not null;
            deferral.Complete();
        };
        _ = dialog.ShowNoStealAsync();
    }
}
