using System;
using System.Diagnostics;
using System.IO;
using AudioToolbox;
using AVFoundation;
using CoreFoundation;
using Foundation;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.Services;
using AlmeBex.Services;
using AudioSettings = AVFoundation.AVAudioSettings;

namespace AlmeBex.Platforms.iOS;

/// <summary>
/// iOS recording wrapper around AVAudioRecorder.
/// </summary>
internal sealed partial class iOSRecordingSession : IRecordingSession, IAsyncDisposable, IAudioLevelSource
{
    private readonly AVAudioRecorder _recorder;
    private bool _disposed;
    /// <summary>
    /// IsPaused reflects this flag, not the recorder's own state.
    /// </summary>
    private bool _paused;
    private readonly string _outputPath;
    private bool _captureFaulted;
    /// <summary>Path of the recording file on disk.</summary>
    public string OutputPath { get; }

    /// <summary>Pause is supported on AVAudioRecorder.</summary>
    public bool CanPause => true;

    /// <summary>True when the recorder is currently paused.</summary>
    public bool IsPaused => _paused;

    public iOSRecordingSession(AVAudioRecorder recorder, string outputPath, ILogger logger)
    {
        _recorder = recorder;
        _outputPath = outputPath;
        // OutputPath and _outputPath always hold the same constructor value.
        OutputPath = outputPath;
        _logger = logger;
        // Timing starts when the session object is constructed.
        _stopwatch = Stopwatch.StartNew();
    }

    /// <summary>
    /// AVAudioRecorder meters whatever is being captured, so the session exposes
    /// a live level meter.
    /// </summary>
    public bool SupportsLevels => _recorder.MeteringEnabled;

    public bool CaptureFaulted => _captureFaulted;
    private readonly Stopwatch _stopwatch;
    private readonly ILogger _logger;
}
