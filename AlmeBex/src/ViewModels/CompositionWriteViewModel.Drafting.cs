using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Composition;
using AlmeBex.Core.CloudBackend.Data.Blob;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Composition;
using AlmeBex.Core.Documents.Vector;

namespace AlmeBex.ViewModels;

public partial class CompositionWriteViewModel
{
    /// <summary>Squares on the sheet when the prompt names no length.</summary>
    private const int DefaultSheetUnits = 400;

    /// <summary>
    /// Prints the writing sheet (title, the plan's lines, a square per character the prompt asks
    /// for) as a PDF and saves it where the picker says, handing it to the share sheet where there is one.
    /// </summary>
    [RelayCommand]
    private async Task PrintSheetAsync(CancellationToken ct)
    {
        if (IsBusy || _attempt is null) return;
        Busy("Preparing the sheet…");
        try
        {
            var prompt = CompositionPromptBank.Default.All.FirstOrDefault(p => p.Key == _attempt.PromptKey);
            var units = prompt is { MinUnits: > 0 } ? prompt.MinUnits : DefaultSheetUnits;
            var planLines = PlanBoxes.Where(b => !string.IsNullOrWhiteSpace(b.Text)).Select(b => $"{b.Label}: {b.Text}").ToList();
            var pdf = await _printer.PrintAsync(units, Title, planLines, ct);
            var path = await (_filePicker?.SaveFileAsync($"{Title}.pdf", [".pdf"]) ?? Task.FromResult<string?>(null));
            if (path is not null)
            {
                await File.WriteAllBytesAsync(path, pdf, ct);
                _attempt.RuledLines = (units + VectorTypography.WritingGridColumns - 1) / VectorTypography.WritingGridColumns;
                await _compositions.UpdateAsync(_attempt, ct);
                if (_share is { IsSupported: true }) await _share.ShareFilesAsync([path], Title, Brief);
                Notice = $"The sheet is saved as {path}.";
            }
            IsBusy = false;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Could not print the composition sheet");
            Fail("Could not make the sheet — try again.");
        }
    }
}
