using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlmeBex.Core.CloudBackend.Composition;
using AlmeBex.Core.CloudBackend.Data.Blob;
using AlmeBex.Core.CloudBackend.Models;
using Microsoft.Extensions.Logging;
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

    /// <summary>Stores the transcript as the confirmed text; from here it can be graded but not read again.</summary>
    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private async Task ConfirmAsync(CancellationToken ct)
    {
        if (_attempt is null) return;
        Busy("Saving…");
        try
        {
            _attempt.Transcript = Transcript;
            _attempt.UnitCount = UnitCount;
            _attempt.TranscriptConfirmedAt = DateTimeOffset.UtcNow;
            await _compositions.UpdateAsync(_attempt, ct);
            IsConfirmed = true;
            PlanDirty = false;
            IsBusy = false;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Could not confirm the composition");
            Fail("Could not save the text — check the connection and try again.");
        }
    }

    /// <summary>Reads the photographed pages, in page order, into the transcript; a draft is stored when asked.</summary>
    private async Task TranscribeCoreAsync(CancellationToken ct, bool draftWhenDone = false)
    {
        if (_attempt is null) return;
        try
        {
            var jpegPages = new List<byte[]>();
            foreach (var page in Pages.OrderBy(p => p.Ordinal))
                jpegPages.Add(await File.ReadAllBytesAsync(page.LocalPath, ct));
            var reading = await _transcriber.TranscribeAsync(_attempt.Language, _attempt.PromptTitle ?? Title, jpegPages, ct);
            Transcript = reading.Transcript;
            HasTranscript = reading.HasText;
            OrderUncertain = reading.OrderUncertain;
            _attempt.Transcript = reading.Transcript;
            _attempt.UnitCount = reading.UnitCount;
            if (draftWhenDone) await _compositions.UpdateAsync(_attempt, ct);
            IsBusy = false;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Could not read the composition");
            Fail("Could not read the pages — try again.");
        }
    }

    /// <summary>Stores the transcript on screen; a quiet flush only logs a failure.</summary>
    private async Task SaveCompositionForGradingAsync(CancellationToken ct, bool quietFlush)
    {
        _attempt!.Transcript = Transcript;
        _attempt.UnitCount = UnitCount;
        try
        {
            await _compositions.UpdateAsync(_attempt, ct);
            PlanDirty = false;
        }
        catch (Exception ex) when (quietFlush && ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Could not store the transcript before grading");
        }
    }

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
            // The server grades what lies at rest — flush any transcript edits
            // first (a quiet flush: the text is already on screen, so a failed
            // save warns but does not halt the grading).
            await SaveCompositionForGradingAsync(ct, quietFlush: true);
            var attempt = _attempt!;
            var assessment = await _assessor.AssessAsync(
                attempt.Language,
                attempt.PromptTitle ?? Title,
                attempt.Transcript ?? Transcript,
                attempt.SchoolYear,
                attempt.PageBlobPaths.Count,
                ct);
            ct.ThrowIfCancellationRequested();
            // Feedback counts only when every finding quotes text the transcript really holds.
            var evidenceOk = assessment.HasAnything
                && assessment.Findings.All(f => f.Excerpt.Length == 0 || attempt.Transcript?.Contains(f.Excerpt, StringComparison.Ordinal) == true);
            await _compositions.RecordFindingsAsync(attempt.Id, assessment, ct);
            attempt.FeedbackSummary = assessment.Summary;
            attempt.NeedsParentReview = assessment.NeedsParentReview;
            attempt.FeedbackAt = DateTimeOffset.UtcNow;
            await _compositions.UpdateAsync(attempt, ct);
            // Cleared before refilling, so a second grading replaces the rows instead of adding to
            // them.
            Criteria.Clear();
            Findings.Clear();
            HasCriteria = false;
            HasFeedback = evidenceOk;
            if (evidenceOk)
            {
                FeedbackSummary = assessment.Summary;
                foreach (var f in await _compositions.GetFindingsAsync(attempt.Id, ct))
                    if (f.IsLive) Findings.Add(new FindingRow(f));
                HasNoFindings = Findings.Count == 0;
                NeedsParentReview = assessment.NeedsParentReview;
                WrongCharactersNotChecked = assessment.Facts.WrongCharacterSuppressed;
                FactsLabel = assessment.Facts.UnitCount == 0
                    ? null
                    : $"{assessment.Facts.UnitCount} characters · {assessment.Facts.WrongCharacterCount} wrong";
                foreach (var c in assessment.Criteria)
                {
                    Criteria.Add(new CriterionRow(c));
                }
                HasCriteria = assessment.Criteria.Count > 0;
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

    private bool CanToggleDismiss(FindingRow? row) => row is not null && !IsBusy && CanDismissFindings;

    /// <summary>Nothing is left to look at once every finding of the feedback is dismissed.</summary>
    private void RefreshHasNoFindings() => HasNoFindings = HasFeedback && Findings.All(f => f.IsDismissed);

    [RelayCommand(CanExecute = nameof(CanToggleDismiss))]
    private async Task ToggleDismissAsync(FindingRow row, CancellationToken ct)
    {
        if (IsBusy || _attempt is null || _compositions is null) return;

        // Toggles the flag, so the same command both dismisses and restores.
        var isDismissed = !row.Finding.DismissedByParent;
        // Optimistic UI: flip the local flag right away, save it upstream.
        row.Finding.DismissedByParent = isDismissed;
        row.NotifyDismissed();
        // HasNoFindings depends on which findings are dismissed, so it is worked out again after
        // every flip.
        RefreshHasNoFindings();

        try
        {
            await _compositions.SetFindingDismissedAsync(row.Finding.Id, isDismissed, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Couldn't toggle a finding");
            // Undo the optimistic flip — the upstream call failed.
            row.Finding.DismissedByParent = !isDismissed;
            row.NotifyDismissed();
            RefreshHasNoFindings();
            Fail("Couldn't update that item — check the connection and try again.");
        }
    }

}
