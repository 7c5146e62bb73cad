using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlmeBex.Core.CloudBackend.Composition;
using AlmeBex.Core.CloudBackend.Data.Blob;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.CloudBackend.Storage;
using AlmeBex.Core.Composition;

namespace AlmeBex.ViewModels;

public partial class CompositionWriteViewModel
{

    // ===== Transcribe + confirm =====

    /// <summary>Reads the photographed pages into the composition's text.</summary>
    [RelayCommand(CanExecute = nameof(CanTranscribe))]
    private async Task TranscribeAsync(CancellationToken ct)
    {
        // Busy guard, needed because the command can also be invoked directly.
        if (IsBusy) return;

        if (_attempt is null || _compositions is null || Pages.Count == 0)
        {
            Fail("Add the pages first.");
            return;
        }

        Busy("Reading the text…");
        await TranscribeCoreAsync(ct);
    }

    /// <summary>
    /// Locked once the composition is confirmed, so a re-read can't replace confirmed text.
    /// </summary>
    private bool CanTranscribe() => !IsBusy && Pages.Count > 0 && !IsConfirmed;

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private Task ConfirmAsync(CancellationToken ct) => Task.CompletedTask;

    /// <summary>
    /// Needs some non-whitespace text. Whitespace alone leaves Confirm disabled.
    /// </summary>
    private bool CanConfirm() => !IsBusy && !string.IsNullOrWhiteSpace(Transcript);

    /// <summary>
    /// Asks the model to grade the composition. Requires a confirmed transcript.
    /// After it runs, the findings collection holds the model's notes.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAssess))]
    private async Task AssessAsync(CancellationToken ct)
    {
        if (IsBusy) return;
        if (_attempt is null || _compositions is null)
        {
            Fail("There is nothing to grade.");
            return;
        }

        Busy("Looking it over…");

        try
        {
            // Kept so the delegate below can read NoteType from the attempt as it was before the
            // save.
            var attempt = _attempt;
            // The server grades what lies at rest — flush any transcript edits
            // first (a quiet flush: the text is already on screen, so a failed
            // save warns but does not halt the grading).
            await SaveCompositionForGradingAsync(ct, quietFlush: true);
            // The save replaces _attempt, so it is read again to grade the stored version.
            attempt = _attempt!;
            var (note, criteria, flag) = await DraftFeedbackWithRetryAsync(
                attempt,
                (runAttempt, runCt) => _assessor.AssessCompositionAsync(
                    runAttempt.BookId,
                    attempt.NoteType,
                    runAttempt.Transcription,
                    runCt),
                ct);
            ct.ThrowIfCancellationRequested();
            // Feedback counts only when a note came back and it is not flagged as suspicious
            // against the transcription it graded.
            var evidenceOk = note is not null
                && !CompositionFeedbackEvidence.Suspicious(note, attempt.Transcription!, out _);
            // With no note, an empty string is stored as the feedback.
            var output = note?.EncodeRaw() ?? string.Empty;
            _attempt = await _compositions.SaveFeedbackAsync(
                _attempt!.Id,
                attempt.Id,
                output,
                evidenceOk ? CheckedAtLow : CheckedAtNone,
                attempt.BookId,
                ct);
            var feedback = attempt.RevisionSummary;
            if (string.IsNullOrWhiteSpace(feedback))
                HasNoFindings = true;
            // With no note, stored criteria alone still count as feedback. A note that fails the
            // evidence check shows nothing.
            var hasFeedback = evidenceOk
                || (note is null && criteria.Length > 0);
            // Cleared before refilling, so a second grading replaces the rows instead of adding to
            // them.
            Criteria.Clear();
            Findings.Clear();
            HasCriteria = false;
            HasFeedback = hasFeedback;
            if (hasFeedback)
            {
                if (note is not null)
                {
                    var max = note.MaxCriteria ?? 0;
                    // A missing or zero MaxCriteria shows the ready summary instead of a count out
                    // of 0. With 3 of 5 matched it reads "3/5 on the checklist done".
                    FeedbackSummary = max == 0
                        ? FeedbackCoach.ReadyToArrangeSummary
                        : $"{note.MatchedCriteria}/{max} on the checklist done";
                    var findings = CompositionFinding.FromNote(
                        note, _attempt!.Id, attempt.Id, _attempt!.BookId);
                    foreach (var f in findings) Findings.Add(new FindingRow(f));
                    HasNoFindings = Findings.Count == 0;
                    // A null flag is treated as false, here and on the next line.
                    NeedsParentReview = note.NeedsParentReview == true;
                    WrongCharactersNotChecked = note.WrongCharactersNotChecked == true;
                    FactsLabel = FeedbackFacts.Label(note.FactsCheck);
                }
                foreach (var c in criteria)
                {
                    Criteria.Add(new CriterionRow(c));
                }
                HasCriteria = criteria.Length > 0;
                // Dismissing is only offered for a confirmed composition with feedback.
                CanDismissFindings = IsConfirmed && HasFeedback;
            }
            IsBusy = false;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is left to propagate; any other error is logged and reported.
            _logger.LogWarning(ex, "Could not assess the composition");
            Fail("Could not look that over — tap Look it over to try again.");
        }
    }

    /// <summary>True when a confirmed composition can be sent for grading.</summary>
    public bool CanAssess => !IsBusy && IsConfirmed && _attempt is not null && _compositions is not null;

    [RelayCommand(CanExecute = nameof(CanToggleDismiss))]
    private async Task ToggleDismissAsync(FindingRow row, CancellationToken ct)
    {
        if (IsBusy || _attempt is null || _compositions is null) return;

        // Toggles the flag, so the same command both dismisses and restores.
        var isDismissed = !row.Finding.Dismissed;
        // Optimistic UI: flip the local flag right away, save it upstream.
        row.Finding.Dismissed = isDismissed;
        // HasNoFindings depends on which findings are dismissed, so the screen re-reads it after
        // every flip.
        OnPropertyChanged(nameof(HasNoFindings));

        try
        {
            await _compositions.SetFindingDismissedAsync(
                row.Finding.Id, _attempt.Id, isDismissed, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Couldn't toggle a finding");
            // Undo the optimistic flip — the upstream call failed.
            row.Finding.Dismissed = !isDismissed;
            OnPropertyChanged(nameof(HasNoFindings));
            Fail("Couldn't update that item — check the connection and try again.");
        }
    }

}
