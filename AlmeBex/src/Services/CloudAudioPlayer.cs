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
    /// _gate guards _cts, the clip's session and the playing and paused state.
    /// </summary>
    private readonly object _gate = new();
    private CancellationTokenSource _cts;
    private bool _isPlaying;
    private IPlaybackSession _session;
    private bool _paused;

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
            (_session, _paused) = (null, false);
            SetPlaying(false);
        }

        cts?.Cancel();
    }

    public void Pause()
    {
        lock (_gate)
        {
            if (_session is null || _paused) return;
            _paused = true;
            _ = _session.PauseAsync();
        }
    }

    public void Resume()
    {
        lock (_gate)
        {
            if (!_paused) return;
            _paused = false;
            _ = _session.PlayAsync();
        }
    }

    /// <summary>
    /// Plays the clip from a temp file until it ends, <see cref="Stop"/> is called or
    /// <paramref name="ct"/> is cancelled; a new clip stops the one before. Failures are quiet.
    /// </summary>
    public async Task PlayAsync(byte[] audio, CancellationToken ct)
    {
        CancellationTokenSource cts;
        lock (_gate)
        {
            _cts?.Cancel();
            cts = _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            SetPlaying(true);
        }

        var extension = audio is [(byte)'R', (byte)'I', (byte)'F', (byte)'F', ..] ? ".wav" : ".mp3";
        var path = Path.Combine(Path.GetTempPath(), $"almebex-speech-{Guid.NewGuid():N}{extension}");
        try
        {
            await File.WriteAllBytesAsync(path, audio, cts.Token);
            await using var session = await _audio.CreatePlaybackSession(path);
            lock (_gate) if (_cts == cts) _session = session;
            await session.PlayAsync();
            while (!cts.IsCancellationRequested && (session.IsPlaying || _paused))
                await Task.Delay(100, cts.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "playing synthesized speech");
        }
        finally
        {
            lock (_gate)
            {
                if (_cts == cts)
                {
                    _cts = null;
                    (_session, _paused) = (null, false);
                    SetPlaying(false);
                }
            }
            TryDelete(path);
        }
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
