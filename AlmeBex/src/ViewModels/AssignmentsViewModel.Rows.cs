using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.Teaching;
using AlmeBex.Core.Text;

namespace AlmeBex.ViewModels;

/// <summary>The row commands of the assignment list, and the lessons the create sheet offers.</summary>
public partial class AssignmentsViewModel
{
    [RelayCommand]
    private void Start(AssignmentRow? row)
    {
        // Cancelled rows can't be started. A null row or a missing StartActivity handler does
        // nothing.
        if (row is { IsCancelled: false }) StartActivity?.Invoke(row);
    }

    [RelayCommand]
    private Task ToggleDoneAsync(AssignmentRow? row) => row is { IsCancelled: false }
        ? SaveAsync(() => _assignments.MarkDoneAsync(row.Model.Id, !row.IsDone))
        : Task.CompletedTask;

    [RelayCommand]
    private async Task RemoveAsync(AssignmentRow? row)
    {
        // With no confirmation handler set, the row is removed without asking. A declined
        // confirmation stops the removal.
        if (row is not { IsCancelled: false } || (ConfirmRemoveAsync is not null && !await ConfirmRemoveAsync(row))) return;
        await SaveAsync(() => _assignments.CancelAsync(row.Model.Id));
    }

    /// <summary>
    /// Only a cancelled row can be restored, the reverse of RemoveAsync.
    /// </summary>
    [RelayCommand]
    private Task RestoreAsync(AssignmentRow? row) => row is { IsCancelled: true }
        ? SaveAsync(() => _assignments.RestoreAsync(row.Model.Id))
        : Task.CompletedTask;

    /// <summary>Done and cancelled rows can't be edited.</summary>
    [RelayCommand]
    private async Task EditAssignmentAsync(AssignmentRow? row)
    {
        if (row is not { IsDone: false, IsCancelled: false } || ComposeAssignmentEditAsync is null) return;
        // A null edit means the sheet was dismissed, and nothing is written.
        if (await ComposeAssignmentEditAsync(row) is { } edit)
            await SaveAsync(() => _assignments.UpdateAsync(edit));
    }

    /// <summary>The titled sections of a list book, in order; a book without section headings has none.</summary>
    public async Task<IReadOnlyList<LessonOption>> LessonsOfBookAsync(Guid bookId)
    {
        try
        {
            var pages = await _pages.GetForBookAsync(bookId);
            // Skipped pages are left out and the rest are joined in page order with "\n", so one
            // section can run across a page break.
            var sections = ListText.Parse(string.Join("\n",
                pages.Where(p => !p.Skipped).OrderBy(p => p.PageNumber).Select(p => p.ReferenceText)));
            // Sections without a header are dropped. An untitled header is named from its
            // zero-based index, so index 0 shows "Lesson 1".
            return sections.Where(s => s.HasHeader)
                .Select(s => new LessonOption(s.Index, string.IsNullOrWhiteSpace(s.Title) ? $"Lesson {s.Index + 1}" : s.Title))
                .ToList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Loading the lessons of book {BookId} failed", bookId);
            // Any failure gives an empty list, the same result as a book with no section headings.
            return [];
        }
    }

    /// <summary>Writes one change and reloads the list.</summary>
    private async Task SaveAsync(Func<Task> write)
    {
        // Cleared first so the message from an earlier failed write doesn't outlast a later
        // successful one.
        ErrorMessage = null;
        try
        {
            await write();
            await LoadAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Updating an assignment failed");
            ErrorMessage = "Couldn't update that assignment. Try again.";
        }
    }
}
