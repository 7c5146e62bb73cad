namespace AlmeBex.Services;

/// <summary>Renders the printable composition sheet (title, plan lines, writing grid) as a PDF.</summary>
public interface ICompositionSheetPrinter
{
    Task<byte[]> PrintAsync(int targetUnits, string title, IReadOnlyList<string> planLines, CancellationToken ct);
}
