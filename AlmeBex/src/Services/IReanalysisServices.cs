using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Services;

/// <summary>Re-grades one saved reading from its stored audio.</summary>
public interface IReadingReanalysisService
{
    /// <summary>Transcribes the audio, scores it against the reference and stores the new analysis; null when nothing was heard.</summary>
    Task<Analysis?> ReanalyseAsync(Guid sessionId, string audioPath, string reference, string language, CancellationToken ct = default);
}

/// <summary>Takes one accepted recording through reanalysis and stores the outcome.</summary>
public interface ISessionReanalysisCoordinator
{
    /// <summary>Fetches the session's stored recording and reanalyses it; null when it has none or nothing was heard.</summary>
    Task<Analysis?> ReanalyseAsync(ReadingSession session, string reference, string language, CancellationToken ct = default);
}

/// <summary>Re-analyses an uploaded spelling submission and stores the verdict.</summary>
public interface ISpellingReanalysisService
{
    Task<SpellingReanalysisResult> AnalyzeAndStoreAsync(SpellingSubmission submission, string language, CancellationToken ct = default);
}

/// <summary>For builds without on-device spelling analysis: nothing is analysed or stored.</summary>
public sealed class NoOpSpellingReanalysisService : ISpellingReanalysisService
{
    public Task<SpellingReanalysisResult> AnalyzeAndStoreAsync(SpellingSubmission submission, string language, CancellationToken ct = default) =>
        Task.FromResult(new SpellingReanalysisResult(null, null, null, null, null));
}

/// <summary>How a reanalysis run compares with the saved result.</summary>
public enum ReanalysisVerdict
{
    /// <summary>The run beat the saved score and was applied.</summary>
    BeatIncumbent,
    /// <summary>The run lost to the saved score; its transcript waits for the user to confirm.</summary>
    HeldBackForUserConfirmation,
}
