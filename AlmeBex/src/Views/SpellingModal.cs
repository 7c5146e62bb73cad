/*
 * Shows a dialog titled with the row's word and its count, listing each way the word was read in
 * quotes, and plays the word through the view model when the user picks the primary button.
 */
using Microsoft.UI.Xaml.Controls;
using AlmeBex.ViewModels;

namespace AlmeBex.Views;

/// <summary>Shows a word read differently in a reading: the word, and each way it was said.</summary>
public static class SpellingModal
{
    public static async void ShowModal(RecordingSpellingRow row, ReadingReportViewModel vm, bool addRequested)
    {
        // Returns without showing anything when there is no window content to take a XamlRoot
        // from, because a ContentDialog needs one to show.
        if (AlmeBex.MainWindow.Instance?.Content?.XamlRoot is not { } root) return;
        var dialog = new ContentDialog
        {
            Title = $"{row.Word} {row.CountText}",
            Content = $"Read as: {string.Join(", ", row.SaidAs.Select(s => $"\"{s}\""))}",
            PrimaryButtonText = "Hear the word",
            CloseButtonText = "Close",
            XamlRoot = root,
        };
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            await vm.HearReferenceText(new ReportCellVm { ReferenceText = row.Word });
    }
}
