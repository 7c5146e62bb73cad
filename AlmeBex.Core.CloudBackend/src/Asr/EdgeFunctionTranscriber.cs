/*
 * Sends audio to the hosted transcription function and turns its reply into a TranscriptResult.
 * TranscribeAsync checks the language, base64-encodes the audio and calls EdgeFunctionClient with
 * transient retries. It maps consent, quota, busy, transport and admission-closed failures to the
 * exception types callers handle. The two public wrappers fix the language and the disclosed AI
 * purpose, and a counter raised around each call drives IsStreaming.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Assistant;
using AlmeBex.Core.CloudBackend.Configuration;
using AlmeBex.Core.CloudBackend.Enrichment;
using AlmeBex.Core.Ai;
using AlmeBex.Core.Models;

namespace AlmeBex.Core.CloudBackend.Asr;

public sealed class EdgeFunctionTranscriber : ICloudTranscriber
{
    private const string FunctionName = "transcribe-audio";

    private readonly EdgeFunctionClient _client;
    private readonly CloudBackendOptions _options;
    private readonly ILogger<EdgeFunctionTranscriber> _logger;
    /// <summary>
    /// Number of calls awaiting the backend, changed only with Interlocked so concurrent
    /// transcriptions keep it exact; IsStreaming is true while any is pending.
    /// </summary>
    private int _inFlight;

    public EdgeFunctionTranscriber(
        EdgeFunctionClient client,
        CloudBackendOptions options,
        ILogger<EdgeFunctionTranscriber> logger)
    {
        _client = client;
        _options = options;
        _logger = logger;
    }

    public bool IsConfigured => _options.IsConfigured;

    public bool IsStreaming => Volatile.Read(ref _inFlight) > 0;

    public async Task<TranscriptResult> TranscribeAsync(
        byte[] audio, string fileName, string? language,
        CancellationToken ct, IProgress<TimeSpan>? waiting = null, AiPurpose? disclosedAs = null)
    {
        // A null or blank language fails as Permanent before any upload, so retrying the same
        // input cannot succeed.
        if (string.IsNullOrWhiteSpace(language))
        {
            throw new EnrichmentFailedException(
                $"no spoken language is set for '{fileName}' - set it before transcribing",
                EnrichmentFailureKind.Permanent);
        }

        var request = new TranscribeRequest
        {
            AudioBase64 = Convert.ToBase64String(audio),
            FileName = fileName,
            Language = language,
        };

        TranscribeResponse? response;
        // Raised just before the try so the finally always pairs it with one decrement, including
        // on cancellation or failure.
        Interlocked.Increment(ref _inFlight);
        try
        {
            response = await _client.InvokeAsync<TranscribeRequest, TranscribeResponse>(
                FunctionName, request, ct, waiting, disclosedAs, retryTransient: true);
        }
        catch (HostedAssistantException error) when (error.IsAiConsentMissing)
        {
            // The first matching catch wins: consent is checked before the admission reasons, and
            // those filters only match when Admission is non-null.
            throw error.IntoEnrichmentAiConsentException(
                "ai observation consent is required before transcribing audio");
        }
        catch (HostedAssistantException error) when (error.Admission?.Reason is HostedAdmissionReasons.QuotaExceeded)
        {
            throw new HostedQuotaExceededException(
                error.Message,
                error.Admission.ResetsAt,
                error.Admission.RetryAfterSeconds,
                inner: error);
        }
        catch (HostedAssistantException error) when (error.Admission?.Reason is HostedAdmissionReasons.Busy)
        {
            throw new HostedTranscriptionBusyException(
                error.Message,
                error.Admission.RetryAfterSeconds,
                inner: error);
        }
        catch (Exception error) when (EdgeFunctionClient.IsTransientTransportFailure(error))
        {
            throw new TransientEnrichmentException(
                "lost reaching the hosted transcription backend",
                error);
        }
        catch (EdgeFunctionOutboundAdmissionClosed error)
        {
            // Reached only when the transport filter above did not match this exception.
            throw new TransientEnrichmentException(
                "cloud resync is holding the hosted transcription backend", error);
        }
        finally
        {
            Interlocked.Decrement(ref _inFlight);
        }

        // A missing reply or missing text is a failure, but an empty string passes through as
        // empty text.
        if (response?.Text is null)
        {
            throw new EnrichmentFailedException($"transcribe-audio returned no text for '{fileName}'");
        }

        var segments = new List<TranscriptSegment>();
        if (response.Segments is not null)
        {
            // Segments without text are skipped. Start and End are read as seconds, so 1.5 becomes
            // a TimeSpan of one and a half seconds.
            foreach (var segment in response.Segments)
            {
                if (segment.Text is null)
                {
                    continue;
                }

                segments.Add(new TranscriptSegment(
                    segment.Text,
                    TimeSpan.FromSeconds(segment.Start),
                    TimeSpan.FromSeconds(segment.End),
                    segment.NoSpeechProb,
                    segment.AvgLogprob));
            }
        }

        // When no segment survives, the result carries null rather than an empty list.
        return new TranscriptResult(response.Text, segments.Count > 0 ? segments : null);
    }

    /// <summary>
    /// Shared files pass ICloudTranscriber.AutoLanguage as the language and disclose the
    /// Transcription purpose.
    /// </summary>
    public Task<TranscriptResult> TranscribeSharedFileAsync(byte[] audio, string fileName, CancellationToken ct = default) =>
        TranscribeAsync(audio, fileName, ICloudTranscriber.AutoLanguage, ct, disclosedAs: AiPurpose.Transcription);

    /// <summary>
    /// Voice questions take the caller's language and disclose the VoiceResponse purpose.
    /// </summary>
    public Task<TranscriptResult> TranscribeVoiceQuestionAsync(
        byte[] audio, string fileName, string language, CancellationToken ct = default) =>
        TranscribeAsync(audio, fileName, language, ct, disclosedAs: AiPurpose.VoiceResponse);

    private sealed class TranscribeRequest
    {
        public string? AudioBase64 { get; set; }
        public string? FileName { get; set; }
        public string? Language { get; set; }
    }

    private sealed class TranscribeResponse
    {
        public string? Text { get; set; }
        public List<SegmentDto>? Segments { get; set; }
    }

    private sealed class SegmentDto
    {
        public string? Text { get; set; }
        public double Start { get; set; }
        public double End { get; set; }
        public double? NoSpeechProb { get; set; }
        public double? AvgLogprob { get; set; }
    }
}
