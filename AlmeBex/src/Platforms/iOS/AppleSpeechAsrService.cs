/*
 * Wraps a zh-CN SFSpeechRecognizer for transcription and keeps a CloudAsrService alongside it. The
 * recognizer is built once in the constructor and stays null if construction throws, in which case
 * every availability flag reads false. Live recognition needs the recognizer to be both available
 * and able to recognize on the device.
 */
using System;
using System.Collections.Concurrent;
using AVFoundation;
using Foundation;
using Microsoft.Extensions.Logging;
using Speech;
using AlmeBex.Core.Audio;
using AlmeBex.Core.Models;
using AlmeBex.Core.Services;
using AlmeBex.Services;

namespace AlmeBex.Platforms.iOS;

/// <summary>
/// Transcription via Apple's built-in Speech framework (SFSpeechRecognizer), with the
/// cloud service as fallback. Live transcription streams the microphone into an
/// SFSpeechAudioBufferRecognitionRequest (ILiveAsrService).
/// </summary>
public partial class AppleSpeechAsrService : IAsrService, ILiveAsrService, IStatusReportingAsrService
{
    private const string LocaleId = "zh-CN";

    private readonly CloudAsrService _cloud;
    private readonly ILogger<AppleSpeechAsrService> _logger;
    private readonly SFSpeechRecognizer? _recognizer;

    public AppleSpeechAsrService(CloudAsrService cloud, ILogger<AppleSpeechAsrService> logger)
    {
        _cloud = cloud;
        _logger = logger;
        // A throwing constructor is logged and swallowed, so creating the service never fails
        // here; the null recognizer then makes IsAvailable and SupportsLive false.
        try { _recognizer = new SFSpeechRecognizer(new NSLocale(LocaleId)); }
        catch (Exception ex) { logger.LogError(ex, "Failed to initialize SFSpeechRecognizer"); }
    }

    public bool IsAvailable => _recognizer?.Available == true;
    /// <summary>
    /// This flag reports on-device recognition support from the recognizer, not network
    /// reachability.
    /// </summary>
    public bool IsOnline => _recognizer?.SupportsOnDeviceRecognition == true;

    public bool SupportsLive => IsAvailable && IsOnline;
    public bool LiveProducesRecording => true;
}
