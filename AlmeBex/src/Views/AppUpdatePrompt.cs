using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using AlmeBex.Core.Update;
using AlmeBex.Helpers;
using AlmeBex.Services;

namespace AlmeBex.Views;

/// <summary>
/// Owns the "new version is out" UX — the prompt and the download-and-install
/// progress dialog — so every entry point presents identical dialogs.
/// </summary>
public static class AppUpdatePrompt
{
    // `announceUpToDate` is false for the launch path (an up-to-date app isn't news
    // each cold start) and true for a user-initiated "Check for updates".
    public static async Task ShowAsync(XamlRoot xamlRoot, bool announceUpToDate = false)
    {
        var update = App.Services.GetRequiredService<IAppUpdateService>();

        AppUpdateInfo info;
        try
        {
            info = await update.CheckAsync();
        }
        catch (Exception ex)
        {
            // A failed check stays silent on the launch path and only surfaces for a
            // user-initiated check.
            if (announceUpToDate)
                await ShowMessageAsync(xamlRoot, "Couldn't check for updates", ex.Message);
            return;
        }

        // Every outcome other than UpdateAvailable ends here. A null RemoteVersion means no
        // release could be read, so that message avoids calling the installed version the latest.
        if (info.Outcome != AppUpdateCheckOutcome.UpdateAvailable)
        {
            if (announceUpToDate)
                await ShowMessageAsync(xamlRoot, "You're up to date", info.RemoteVersion is not null
                    ? $"AlmeBex {info.InstalledVersion} is the latest release."
                    : $"AlmeBex {info.InstalledVersion} is installed, but we couldn't look for a newer release right now.");
            return;
        }

        // The notes dialog is also the consent prompt: the update only starts
        // downloading if the user picks "Update now".
        var prompt = new ContentDialog
        {
            Title = $"AlmeBex {info.RemoteVersion} is available",
            Content = string.IsNullOrWhiteSpace(info.ReleaseNotes)
                ? $"You have {info.InstalledVersion}."
                : info.ReleaseNotes,
            PrimaryButtonText = "Update now",
            SecondaryButtonText = "Later",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = xamlRoot,
        };

        if (await prompt.ShowAsync() != ContentDialogResult.Primary)
            return;

        var outcome = await DownloadAndInstallAsync(info, xamlRoot, update);
        // Only ApiFailed gets a message; any other outcome ends quietly.
        if (outcome == AppUpdateOutcome.ApiFailed)
            await ShowMessageAsync(xamlRoot, "Couldn't update", "The update couldn't be installed. Your installed version is unchanged — try again later.");
    }

    private static async Task<AppUpdateOutcome> DownloadAndInstallAsync(AppUpdateInfo info, XamlRoot xamlRoot, IAppUpdateService update)
    {
        // Starting from default, the reducer folds each reported percentage into this state, and
        // the bar is redrawn from the result.
        UpdateProgressBarState shown = default;
        var bar = new ProgressBar { IsIndeterminate = true };
        // Captured here on the UI thread, so reports from the install can be posted back to it.
        var progress = new DispatcherProgress(DispatcherQueue.GetForCurrentThread(), percent =>
        {
            shown = UpdateProgressBarReducer.Apply(shown, percent);
            bar.ApplyBarState(shown);
        });

        var prompt = new ContentDialog
        {
            Title = "Updating…",
            Content = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock
                    {
                        Text = "Downloading and installing the update — AlmeBex will restart when it's ready.",
                        TextWrapping = TextWrapping.Wrap,
                    },
                    bar,
                },
            },
            CloseButtonText = "Cancel",
            XamlRoot = xamlRoot,
        };

        using var cts = new CancellationTokenSource();
        // The dialog is started before the install so Cancel works from the first report; AsTask
        // lets it race the install in WhenAny.
        var dialogTask = prompt.ShowAsync().AsTask();
        var installTask = update.DownloadAndApplyAsync(info, progress, cts.Token);

        // Closing the dialog before the install finishes cancels it; otherwise the
        // dialog is taken down once the install is done.
        if (await Task.WhenAny(dialogTask, installTask) == dialogTask)
        {
            // The install is still awaited below, so its result or exception comes back from this
            // method either way.
            cts.Cancel();
        }
        else
        {
            prompt.Hide();
            // Waiting for the hide to finish matters because only one ContentDialog can be open at
            // a time, and the caller may show a failure message next.
            await dialogTask;
        }

        return await installTask;
    }

    private static async Task ShowMessageAsync(XamlRoot root, string title, string body)
    {
        var prompt = new ContentDialog
        {
            Title = title,
            Content = body,
            PrimaryButtonText = "OK",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = root,
        };
        await prompt.ShowAsync();
    }

    // Progress reports can arrive on a worker thread; the bar may only be touched
    // on the UI thread, so every report is marshalled onto the dispatcher.
    // IAppUpdateService reports whole percents (IProgress<int>); the reducer takes a double.
    private sealed class DispatcherProgress : IProgress<double>, IProgress<int>
    {
        private readonly DispatcherQueue _ui;
        private readonly Action<double> _apply;

        public DispatcherProgress(DispatcherQueue ui, Action<double> apply)
        {
            _ui = ui;
            _apply = apply;
        }

        public void Report(double value)
        {
            // Posting instead of calling directly means the bar and the reducer state in the
            // closure are only touched on the UI thread.
            _ui.TryEnqueue(() => _apply(value));
        }

        void IProgress<int>.Report(int value) => Report(value);
    }
}
