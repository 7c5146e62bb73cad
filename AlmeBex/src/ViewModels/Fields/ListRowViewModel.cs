namespace AlmeBex.ViewModels.Fields;

/// <summary>One row of a titled list: the title (if any) and its text.</summary>
public sealed class ListRowViewModel
{
    public string? RowTitle { get; init; }

    public string RowText { get; init; } = string.Empty;

    public bool RowHasTitle => RowTitle is not null;
}
