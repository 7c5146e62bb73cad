/*
 * Copies an update's progress state onto a XAML progress bar, measured as a percent.
 */
using Microsoft.UI.Xaml.Controls;
using AlmeBex.Core.Update;

namespace AlmeBex.Helpers;

public static class ProgressBarExtensions
{
    /// <summary>Shows <paramref name="state"/> on a 0-100 bar.</summary>
    public static void ApplyBarState(this ProgressBar bar, UpdateProgressBarState state)
    {
        // Set before Value, so a Value above an earlier, smaller Maximum isn't clamped.
        bar.Maximum = 100;
        bar.IsIndeterminate = state.IsIndeterminate;
        bar.Value = state.Value;
    }
}
