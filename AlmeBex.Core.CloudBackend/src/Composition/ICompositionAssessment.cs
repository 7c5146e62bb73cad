namespace AlmeBex.Core.CloudBackend.Composition;

/// <summary>How a stored assessment is reconciled. USE STORED never discards the retained
/// image set; RETARGET changes the year; START FRESH discards and asks again.</summary>
public enum CompositionReconciliation { UseStored, Retarget, StartFresh }

/// <summary>The confirmed-transcript assessment. Takes TEXT only, no image bytes: the
/// images never leave the device on this path.</summary>
public interface ICompositionAssessor
{
    /// <summary>
    /// Check this before AssessAsync. The transcript passed there must be the saved working copy,
    /// not the transcriber's first reading.
    /// </summary>
    bool IsConfigured { get; }

    /// <param name="confirmedTranscript">What the person clicked Save on — the working copy,
    /// not the first reading.</param>
    /// <param name="schoolYear">K..12 — selects the year-specific policy.</param>
    Task<CompositionAssessment> AssessAsync(string language, string title,
        string confirmedTranscript, int schoolYear, int sheetCount,
        CancellationToken ct = default);
}
