using AlmeBex.Core.CloudBackend.Asr;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Application;

/// <summary>
/// Orchestrates cloud-backed reading sessions: captures the signal, transcribes, aligns,
/// scores, and exercise-scores. A single <see cref="CompleteAndAnalyzeAsync"/> runs the
/// measured analysis pipeline - there is no echo/comprehension complete ceremony.
/// </summary>
public interface ISessionService
{
    Task<Guid> StartLiveSessionAsync(Guid bookId, CancellationToken ct = default);
    /// <summary>
    /// Takes no book, unlike StartLiveSessionAsync. LinkBookAsync attaches one afterwards.
    /// </summary>
    Task<Guid> StartPostHocSessionAsync(CancellationToken ct = default);
    Task LinkBookAsync(Guid sessionId, Guid bookId, CancellationToken ct = default);
    /// <summary>
    /// The single completion step. Transcription, alignment and scoring all run behind this one
    /// call, and the resulting Analysis is returned.
    /// </summary>
    Task<Analysis> CompleteAndAnalyzeAsync(
        Guid sessionId, Stream recordingStream, CancellationToken ct = default);
}
