namespace AlmeBex.ViewModels;

/// <summary>
/// One row of activity totals. Pre-formats the type label and count
/// so the view can bind straight to string properties.
/// </summary>
public sealed record ActivityTypeTotalRow(
    string TypeText,
    string CountText,
    string MarkText,
    bool HasActivity);
