using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using AlmeBex.Core.Models;
using AlmeBex.Core.Oral;

namespace AlmeBex.Services;

public sealed class SpeechPackPrompt : ISpeechPackPrompt
{
    private readonly ILogger<SpeechPackPrompt> _logger;
    private readonly SemaphoreSlim _oneAtATime = new(1, 1);

    public SpeechPackPrompt(ILogger<SpeechPackPrompt> logger)
    {
        _logger = logger;
    }

    public async Task<bool> EnsureForTtsAsync(string language, CancellationToken ct)
    {
        // RunContinuationsAsynchronously keeps the awaiting caller from resuming inline on the UI
        // thread or inside the cancellation callback when either one sets the result.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        // The dialog has to be shown on the UI thread; the caller may be anywhere.
        var dispatcher = MainWindow.Instance?.DispatcherQueue;
        // If there is no window dispatcher or it refuses the work, the answer is a refusal, and no
        // dialog is shown.
        if (dispatcher is null ||
            !dispatcher.TryEnqueue(async () =>
            {
                try
                {
                    tcs.TrySetResult(await AskForVoicePackAsync(language, ct));
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex,
                        "Could not show the speech pack dialog for '{Language}'; treating it as a refusal",
                        language);
                    tcs.TrySetResult(false);
                }
            }))
        {
            return false;
        }

        // A cancelled caller is never reported as a consent.
        await using var cancellationRegistration = ct.Register(() => tcs.TrySetResult(false));
        // The dialog answer and the cancellation race to set the result; TrySetResult keeps
        // whichever comes first and ignores the other.
        return await tcs.Task;
    }

    /// <summary>
    /// Shows the voice download dialog and awaits its answer.
    /// Returns <see langword="true"/> only when the user picks "Download ...".
    /// </summary>
    private async Task<bool> AskForVoicePackAsync(string language, CancellationToken ct)
    {
        // The current window's root is preferred; the main window is the fallback.
        var xamlRoot =
            (Window.Current?.Content as UIElement)?.XamlRoot
            ?? (MainWindow.Instance?.Content as UIElement)?.XamlRoot;
        if (xamlRoot is null)
        {
            // Cannot show a dialog (no window / content yet) — treat as a refusal.
            _logger.LogInformation(
                "No window to show the speech pack dialog for '{Language}'; treating it as a refusal",
                language);
            return false;
        }

        // One dialog at a time: a second caller waits until the first one is answered.
        try
        {
            await _oneAtATime.WaitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            return false;
        }

        // The semaphore is held from here on. The finally releases it on every exit, and a waiter
        // cancelled above never reaches it.
        try
        {
            var downloadLabel = TtsVoiceFormatter.DisplayLanguageOrFallback(language);
            var dialog = new ContentDialog
            {
                Title = Strings.L("Oral_SpeechPackDialog_Title", "Download a speech voice?"),
                Content = new TextBlock
                {
                    Text = Strings.L("Oral_SpeechPackDialog_Body", "Reading aloud in {0} needs its voice on this device.", downloadLabel),
                    TextWrapping = TextWrapping.Wrap,
                },
                PrimaryButtonText = Strings.L(
                    "Oral_SpeechPackDialog_Download", "Download {0}", downloadLabel),
                CloseButtonText = Strings.L("Oral_SpeechPackDialog_NotNow", "Not now"),
                XamlRoot = xamlRoot,
            };

            // Cancelling the caller also dismisses the dialog.
            var result = await dialog.ShowAsync().AsTask(ct);
            return result == ContentDialogResult.Primary;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        finally
        {
            _oneAtATime.Release();
        }
    }
}
