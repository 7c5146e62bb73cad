namespace AlmeBex.Core.Update;

/// <summary>Folds each reported download percentage into what the update's progress bar shows.</summary>
public static class UpdateProgressBarReducer
{
    /// <summary>An unknown (negative) percentage keeps the bar indeterminate; any other is shown, clamped to 0-100.</summary>
    public static UpdateProgressBarState Apply(UpdateProgressBarState shown, double percent) =>
        double.IsNaN(percent) || percent < 0
            ? shown with { IsIndeterminate = true }
            : new(false, Math.Clamp(percent, 0, 100));
}
