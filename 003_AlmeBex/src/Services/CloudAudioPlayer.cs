using System;
using System.IO;
using System.Threading;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Enrichment;
using AlmeBex.Core.Diagnostics;

namespace AlmeBex.Services;

/// <summary>
/// One sentence of neural audio at a time. Speech samples are the app's normal
/// magnetic wave motif; ordinary controls still decode through the module
/// owner, and waveform state reaches the UI through bounded packets only.
/// Every failure is quiet: the reader's blue hairline is the app's own
/// ans-unavailable mark, and an assert here would follow every flaky network.
/// The temp file is deleted the instant playback ends (ExoPlayer is given a
/// completed-or-failed task first: plaplayer binds to the file it holds open).
/// </summary>
public sealed class CloudAudioPlayer : ICloudAudioPlayer
{
    private readonly IAudioService _audio;
    private readonly ILogger<CloudAudioPlayer> _logger;
    /// <summary>
    /// _gate guards _cts and the playing state.
    /// </summary>
    private readonly object _gate = new();
    private CancellationTokenSource _cts;
    private bool _isPlaying;

#pragma warning disable ZR0031 // optional-DI ILogger<T>
    public CloudAudioPlayer(
#pragma warning restore ZR0031
        IAudioService audio,
        ILogger<CloudAudioPlayer> logger = null)
    {
        _audio = audio;
        _logger = logger;
    }

    public bool IsPlaying => _isPlaying;

    public event EventHandler PlayingChanged;

#pragma warning disable ZR0038 // sync Stop(); disposal path is fire-and-forget
    /// <summary>
    /// The token source is swapped out under the lock but cancelled outside it. Cancellation
    /// callbacks therefore never run while the gate is held. A second Stop finds null and does
    /// nothing.
    /// </summary>
    public void Stop() // synchronous Stop; the awaited path completes the session
#pragma warning restore ZR0038
    {
        CancellationTokenSource cts;
        lock (_gate)
        {
            cts = _cts;
            _cts = null;
            SetPlaying(false);
        }

        cts?.Cancel();
    }

    /// <summary>
    /// The event fires only on an actual change. When called from Stop, handlers run while the gate
    /// is held.
    /// </summary>
    private void SetPlaying(bool value)
    {
        if (_isPlaying == value)
        {
            return;
        }

        _isPlaying = value;
        PlayingChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Deletion failures are logged at Debug level and reported, never thrown.
    /// </summary>
    private void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex)
        {
            // Temp-file cleanup failure is only logged. The OS owns the
            // directory anyway, so this never compounds.
            _logger?.LogDebug(ex, "removing audio temp file {Path}", path);
            NonFatalLog.Report(ex, "removing audio temp file");
        }
    }
}
