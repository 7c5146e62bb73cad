/*
 * Runs a library action plan one action at a time against the repositories and returns one outcome
 * per action in a report. Progress goes out before each action, and cancellation is checked before
 * each action starts. Only renames are carried out; every other action kind is recorded as a
 * failure without being attempted.
 */
using Microsoft.Extensions.Logging;
using AlmeBex.Core.Ai;
using AlmeBex.Core.Assistant.Actions;
using AlmeBex.Core.CloudBackend.Data.Blob;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Services.Editing;

public sealed class LibraryActionExecutor
{
    private readonly IBookRepository _books;
    private readonly IPageRepository _pages;
    private readonly IBlobStorageService _blobs;
    private readonly BookProcessingService _processing;
    private readonly ISessionRepository _sessions;
    private readonly IFlashcardSessionRepository _flashcards;
    private readonly IGameResultRepository _games;
    /// <summary>
    /// Optional: the constructor parameter defaults to null, so this field may be unset.
    /// </summary>
    private readonly IAiSpendCapState? _spendCap;
    private readonly ILogger<LibraryActionExecutor> _logger;

    public LibraryActionExecutor(
        IBookRepository books,
        IPageRepository pages,
        IBlobStorageService blobs,
        BookProcessingService processing,
        ISessionRepository sessions,
        IFlashcardSessionRepository flashcards,
        IGameResultRepository games,
        ILogger<LibraryActionExecutor> logger,
        IAiSpendCapState? spendCap = null)
    {
        _books = books;
        _pages = pages;
        _blobs = blobs;
        _processing = processing;
        _sessions = sessions;
        _flashcards = flashcards;
        _games = games;
        _logger = logger;
        _spendCap = spendCap;
    }
    /// <summary>
    /// Carries out the plan's actions in order, each on its own: a failed action is reported and the
    /// rest still run.
    /// </summary>
    public async Task<ExecutionReport> ExecuteAsync(LibraryActionPlan plan, IProgress<ExecutionProgress>? progress = null,
        CancellationToken ct = default)
    {
        var outcomes = new List<ActionOutcome>();
        foreach (var action in plan.Actions)
        {
            // Cancelling throws out of the method before the next action, so no report is returned
            // and the outcomes gathered so far are lost.
            ct.ThrowIfCancellationRequested();
            // Completed is the number of outcomes recorded so far. For example, the third of five
            // actions reports 2 of 5, and nothing is reported after the last action finishes.
            progress?.Report(new ExecutionProgress(outcomes.Count, plan.Actions.Count, action));
            try
            {
                switch (action)
                {
                    case RenameBookAction rename:
                        await _books.UpdateMetadataAsync(rename.BookId, new BookMetadataPatch(Title: rename.NewTitle), ct);
                        break;
                    default:
                        outcomes.Add(new ActionOutcome(action, false, "This action can't be carried out here."));
                        // Continue skips the success entry below, so an unsupported action gets
                        // exactly one failed outcome.
                        continue;
                }
                outcomes.Add(new ActionOutcome(action, true));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation is excluded from this catch so it still ends the run. Any other
                // exception becomes a failed outcome carrying its message, and the loop moves on.
                _logger.LogWarning(ex, "A library action failed");
                outcomes.Add(new ActionOutcome(action, false, ex.Message));
            }
        }
        return new ExecutionReport(outcomes);
    }
}
