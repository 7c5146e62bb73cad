/*
 * Exposes an ICloudTranscriber as an ASR service that always reports itself available, with
 * IsOnline mirroring whether the transcriber streams.
 */
using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Asr;
using AlmeBex.Core.Models;
using AlmeBex.Services;

namespace AlmeBex.Platforms.iOS;

/// <summary>
/// IAsrService that proxies to the cloud transcription service.
/// </summary>
public partial class CloudAsrService : IAsrService, IStatusReportingAsrService
{
    private readonly ICloudTranscriber _transcriber;
    private readonly ILogger<CloudAsrService> _logger;

    public CloudAsrService(ICloudTranscriber transcriber, ILogger<CloudAsrService> logger)
    {
        _transcriber = transcriber;
        _logger = logger;
    }

    /// <summary>
    /// Constant true; this property does no reachability check.
    /// </summary>
    public bool IsAvailable => true;
    public bool IsOnline => _transcriber.IsStreaming;
}
