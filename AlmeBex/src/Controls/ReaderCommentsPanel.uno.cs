/*
 * Handles clicks on the comments panel and its rows. Edit opens a ReaderCommentEditor on a clone
 * of the bound session, along with a fixed list of swatches. Delete asks for confirmation first,
 * and restore undoes a delete; both update the row's DeleteVisible, RestoreVisible and
 * UndoCountdown before calling the session's repository, and set them back if that call throws.
 * Open raises OpenReadingRequested with the panel's reading id.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using AlmeBex.Core.Services;
using AlmeBex.Core.Telemetry;
using AlmeBex.Services;
using AlmeBex.ViewModels;

namespace AlmeBex.Controls;

public sealed partial class ReaderCommentsPanel : UserControl
{
    private void OnEditClick(object sender, RoutedEventArgs e)
    {
        // Logging failures are swallowed so a broken log can never stop the handler itself.
        static void log(string m)
        {
            try { AppLog.Write("comment_panel", m); } catch { /* ignore */ }
        }
        // Logs -1 for the count when no session is bound, which separates that case from an empty
        // session.
        log($"edit_click sessions={Sessions?.Count ?? -1}");
        if (Sessions is null) return;
        var swatches = new[]
        {
            ReaderCommentSwatch.Default, ReaderCommentSwatch.Amber, ReaderCommentSwatch.Rose,
            ReaderCommentSwatch.Sage,    ReaderCommentSwatch.Sky,   ReaderCommentSwatch.Lavender,
            ReaderCommentSwatch.Coral,   ReaderCommentSwatch.Lilac,  ReaderCommentSwatch.Clay,
            ReaderCommentSwatch.Mist,    ReaderCommentSwatch.Ivory,  ReaderCommentSwatch.Slate,
            ReaderCommentSwatch.Ink,
        };

        // Construct inside try so exceptions during resource lookup or panel
        // construction are caught and logged.
        try
        {
            var editor = new ReaderCommentEditor(
                Sessions.Clone(),
                swatches);

            // These log lines show whether a failure came before Show or inside it.
            log("panel_constructed calling_show");
            editor.Show();
            log("show_returned");
        }
        catch (Exception ex)
        {
            log($"edit_throw {ex.GetType().Name}: {ex.Message}");
        }
    }

    private async void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        // A panel with no reading (the progress page's) still acts on the comment itself.
        var readingId = OwnerReadingId;
        // The row comes from the clicked button's DataContext; clicks from any other sender or
        // context are ignored.
        if (sender is not Button btn || btn.DataContext is not ReaderCommentRow row) return;
        var confirm = new ContentDialog
        {
            Title = "Delete comment?",
            Content = row.Session.Chapter is null
                ? "This comment applies to the entire reading (not Potential Spoiler)."
                : $"This comment applies to Potential Spoiler chapter {row.Session.Chapter}.",
            PrimaryButtonText = "Delete",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot,
        };
        var choice = await confirm.ShowNoStealAsync();
        // Cancel and dismissal both return None, so only the Delete button goes on.
        if (choice == ContentDialogResult.None) return;

        // The row switches to its restore state before the await, so the undo control appears at
        // once; the catch below puts it back.
        row.DeleteVisible = false;
        row.RestoreVisible = true;
        row.UndoCountdown = "Removed";

        try
        {
            // readingId may be null here and is passed on unchanged.
            await CommentsSession.DeleteCommentAsync(readingId, row.CommentId);
        }
        catch (Exception)
        {
            row.DeleteVisible = true;
            row.RestoreVisible = false;
            row.UndoCountdown = "Delete failed";
        }
    }

    private async void OnRestoreClick(object sender, RoutedEventArgs e)
    {
        var readingId = OwnerReadingId;
        if (sender is not Button btn || btn.DataContext is not ReaderCommentRow row) return;
        // This mirrors the delete handler: the row shows as restored first, and goes back to its
        // removed state if the call throws.
        row.DeleteVisible = true;
        row.RestoreVisible = false;
        row.UndoCountdown = string.Empty;

        try
        {
            await CommentsSession.RestoreCommentsAsync(readingId, [row.CommentId]);
        }
        catch (Exception)
        {
            row.DeleteVisible = false;
            row.RestoreVisible = true;
            row.UndoCountdown = "Restore failed";
        }
    }

    private void OnOpenReadingClick(object sender, RoutedEventArgs e)
    {
        // A panel without a reading raises no event.
        if (OwnerReadingId is not Guid readingId) return;
        // The host page handles the close-then-navigate; raise an event for it
        // rather than navigating here.
        OpenReadingRequested?.Invoke(readingId);
    }
}
