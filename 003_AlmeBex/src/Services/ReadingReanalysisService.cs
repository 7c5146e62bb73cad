using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Data.Repositories;

namespace AlmeBex.Services;

/// <summary>
/// Re-grades one saved reading in place: transcribe the stored audio through the cloud
/// ASR, realign it to the reference, and rewrite mark families without new
/// recordings. Persona context rereads its audio relative to one chapter rather
/// than the whole book, so it inherits this unchanged. ASR failure leaves the stored
/// reading untouched (the caller leaves the notice visible); a successful rerun
/// keeps the notice until the caller's next successful capture.
/// </summary>
public sealed class ReadingReanalysisService : IReadingReanalysisService
{
    private IAsrService _asr;
    private ISessionRepository _sessions;
    private ILogger<ReadingReanalysisService> _logger;

    /// <summary>
    /// Dependencies are stored as given, with no null checks.
    /// </summary>
    public ReadingReanalysisService(
        IAsrService asr, ISessionRepository sessions, ILogger<ReadingReanalysisService> logger)
    {
        _asr = asr;
        _sessions = sessions;
        _logger = logger;
    }
}
