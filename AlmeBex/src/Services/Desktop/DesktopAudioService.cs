// Stand-in for the microphone and the speaker of the desktop. The microphone is the WAV file that
// AlmeBex:Devices:MicrophoneWav names: a recording "hears" it in real time from its start (silence
// once it has run out), as 16 kHz mono 16-bit PCM (sox converts it), and reports input levels as it
// goes. Playback decodes the WAV and plays it through aplay when ALSA has a playback device;
// without one it only keeps the time (the position advances and playback ends on schedule).
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace AlmeBex.Services.Desktop;

public sealed class DesktopAudioService(DesktopDevices devices, ILogger<DesktopAudioService> logger) : IAudioService
{
    /// <summary>Sample rate of every recording, the rate the speech recognition takes.</summary>
    public const int SampleRate = 16000;

    private readonly object _gate = new();
    private readonly List<AudioLevelSample> _levels = [];
    private DesktopRecordingSession? _recording;
    private DesktopPlaybackSession? _playback;
    private bool _monitoring;
    private long _issueTicks;
    private long _lastLevelAt;

    public bool CanRecord => File.Exists(devices.MicrophoneWav);

    public bool IsRecording => _recording?.IsActive == true;

    public async Task<IRecordingSession> StartRecordingAsync(CancellationToken ct = default)
    {
        if (!CanRecord)
            throw new InvalidOperationException("No microphone: set AlmeBex:Devices:MicrophoneWav to a WAV file.");
        var heard = WavFile.Parse(await DesktopTools.RunAsync("sox",
            [devices.MicrophoneWav!, "-t", "wav", "-r", $"{SampleRate}", "-c", "1", "-b", "16", "-e", "signed-integer", "-"], ct: ct));
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "almebex-recordings")).FullName;
        StopRecording();
        var session = new DesktopRecordingSession(heard.Data,
            Path.Combine(folder, $"recording-{DateTime.UtcNow:yyyyMMddTHHmmssfff}.wav"), OnLevel);
        _recording = session;
        logger.LogInformation("Recording from {Source} to {Path}", devices.MicrophoneWav, session.FilePath);
        return session;
    }

    public void StopRecording() => _recording?.Finish();

    public TimeSpan GetRecordingDuration() => _recording?.Duration ?? TimeSpan.Zero;

    /// <summary>Nothing stays open between recordings: each one reads the file afresh.</summary>
    public void ResetMicrophone() { }

    public async Task<IPlaybackSession> CreatePlaybackSession(string path)
    {
        var wav = await WavFile.LoadAsync(path);
        StopPlayback();
        return _playback = new DesktopPlaybackSession(wav, logger);
    }

    public void StopPlayback() => _playback?.Pause();

    public async Task<double> GetDurationSecondsAsync(string path) => (await WavFile.LoadAsync(path)).DurationSeconds;

    public void StartCaptureMonitor(long issueTicks)
    {
        lock (_gate)
        {
            (_monitoring, _issueTicks, _lastLevelAt) = (true, issueTicks, DateTime.UtcNow.Ticks);
            _levels.Clear();
        }
    }

    public void StopCaptureMonitor()
    {
        lock (_gate)
        {
            _monitoring = false;
            _levels.Clear();
        }
    }

    public void MarkCaptureMonitorResumed()
    {
        lock (_gate) _lastLevelAt = DateTime.UtcNow.Ticks;
    }

    public IReadOnlyList<AudioLevelSample> DrainLevelSamples()
    {
        lock (_gate)
        {
            var drained = _levels.ToArray();
            _levels.Clear();
            return drained;
        }
    }

    /// <summary>True when a recording runs but has delivered no audio for the monitor's issue window.</summary>
    public bool DrainLevelFailed()
    {
        lock (_gate) return _monitoring && IsRecording && DateTime.UtcNow.Ticks - _lastLevelAt > _issueTicks;
    }

    private void OnLevel(AudioLevelSample sample)
    {
        lock (_gate)
        {
            _lastLevelAt = DateTime.UtcNow.Ticks;
            if (_monitoring) _levels.Add(sample);
        }
    }
}

/// <summary>One recording: every 50 ms it appends what the microphone file holds for the time passed.</summary>
internal sealed class DesktopRecordingSession : IRecordingSession, IAudioLevelSource
{
    private const int BytesPerSecond = DesktopAudioService.SampleRate * 2;
    private const int ChunkBytes = BytesPerSecond / 20;

    private readonly byte[] _heard;
    private readonly FileStream _file;
    private readonly Action<AudioLevelSample> _onLevel;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly Timer _timer;
    private int _written;

    public DesktopRecordingSession(byte[] heard, string path, Action<AudioLevelSample> onLevel)
    {
        (_heard, FilePath, _onLevel) = (heard, path, onLevel);
        _file = File.Create(path);
        _file.Write(WavFile.Header(1, DesktopAudioService.SampleRate, 16, 0));
        _timer = new Timer(_ => Pump(final: false), null, 50, 50);
    }

    public string FilePath { get; }

    public bool CanPause => false;

    public bool IsPaused => false;

    public bool CaptureFaulted => false;

    public bool SupportsLevels => true;

    public bool IsActive { get; private set; } = true;

    public TimeSpan Duration => TimeSpan.FromSeconds(_written / (double)BytesPerSecond);

    public Task<string> StopAsync(CancellationToken ct = default)
    {
        Finish();
        return Task.FromResult(FilePath);
    }

    public bool TryCancel()
    {
        if (!Finish()) return false;
        File.Delete(FilePath);
        return true;
    }

    public ValueTask DisposeAsync()
    {
        Finish();
        return ValueTask.CompletedTask;
    }

    /// <summary>Writes the audio up to now and closes the file; false when it had already ended.</summary>
    internal bool Finish()
    {
        lock (_file)
        {
            if (!IsActive) return false;
            Pump(final: true);
            IsActive = false;
            _timer.Dispose();
            _file.Position = 0;
            _file.Write(WavFile.Header(1, DesktopAudioService.SampleRate, 16, _written));
            _file.Dispose();
            return true;
        }
    }

    private void Pump(bool final)
    {
        lock (_file)
        {
            if (!IsActive) return;
            var due = (int)(_clock.Elapsed.TotalSeconds * BytesPerSecond) & ~1;
            while (due - _written >= ChunkBytes || (final && due > _written))
            {
                var chunk = new byte[Math.Min(ChunkBytes, due - _written)];
                if (_written < _heard.Length)
                    Array.Copy(_heard, _written, chunk, 0, Math.Min(chunk.Length, _heard.Length - _written));
                _file.Write(chunk);
                _written += chunk.Length;
                _onLevel(Level(chunk));
            }
            // The header's lengths follow the data, so a take cut off by a crash still reads back whole.
            _file.Position = 0;
            _file.Write(WavFile.Header(1, DesktopAudioService.SampleRate, 16, _written));
            _file.Seek(0, SeekOrigin.End);
            _file.Flush();
        }
    }

    /// <summary>Power (dBFS, -160 for silence), RMS, zero-crossing rate and a rough high-frequency share of one chunk.</summary>
    private static AudioLevelSample Level(byte[] chunk)
    {
        var n = chunk.Length / 2;
        double sumSq = 0, sumAbs = 0, sumDiff = 0, crossings = 0, previous = 0;
        for (var i = 0; i < n; i++)
        {
            double x = BitConverter.ToInt16(chunk, i * 2) / 32768.0;
            sumSq += x * x;
            sumAbs += Math.Abs(x);
            if (i > 0)
            {
                sumDiff += Math.Abs(x - previous);
                if (x >= 0 != previous >= 0) crossings++;
            }
            previous = x;
        }
        var rms = n == 0 ? 0 : Math.Sqrt(sumSq / n);
        return new AudioLevelSample(
            AveragePower: rms > 0 ? Math.Max(-160, 20 * Math.Log10(rms)) : -160,
            SampleDurationSeconds: chunk.Length / (double)BytesPerSecond,
            Rms: rms,
            Zcr: n > 1 ? crossings / (n - 1) : 0,
            SpectralActivity: sumAbs > 0 ? Math.Min(1, sumDiff / (2 * sumAbs)) : 0);
    }
}

/// <summary>Playback of one decoded WAV: a clock, and aplay fed from the position when there is a sound device.</summary>
internal sealed class DesktopPlaybackSession(WavFile wav, ILogger logger) : IPlaybackSession
{
    private readonly Stopwatch _clock = new();
    private double _offset;
    private Process? _player;

    public double DurationSeconds => wav.DurationSeconds;

    public double PositionSeconds => Math.Min(_offset + _clock.Elapsed.TotalSeconds, DurationSeconds);

    public bool IsPlaying => _clock.IsRunning && PositionSeconds < DurationSeconds;

    public Task PlayAsync()
    {
        lock (_clock)
        {
            if (IsPlaying) return Task.CompletedTask;
            // Played to the end: a new play starts again from the beginning.
            var at = PositionSeconds;
            _offset = at >= DurationSeconds ? 0 : at;
            _clock.Reset();
            if (DesktopTools.HasSoundOutput) StartPlayer();
            _clock.Start();
        }
        return Task.CompletedTask;
    }

    public Task PauseAsync()
    {
        Pause();
        return Task.CompletedTask;
    }

    public async Task SeekToAsync(double seconds)
    {
        var playing = IsPlaying;
        Pause();
        _offset = Math.Clamp(seconds, 0, DurationSeconds);
        if (playing) await PlayAsync();
    }

    public ValueTask DisposeAsync()
    {
        Pause();
        return ValueTask.CompletedTask;
    }

    internal void Pause()
    {
        lock (_clock)
        {
            _offset = PositionSeconds;
            _clock.Reset();
            try { _player?.Kill(); } catch (InvalidOperationException) { }
            _player?.Dispose();
            _player = null;
        }
    }

    private void StartPlayer()
    {
        var from = Math.Min((int)(_offset * wav.SampleRate) * wav.BlockAlign, wav.Data.Length);
        var player = _player = Process.Start(new ProcessStartInfo("aplay", ["-q", "-"]) { RedirectStandardInput = true })!;
        _ = Task.Run(async () =>
        {
            try
            {
                var input = player.StandardInput.BaseStream;
                await input.WriteAsync(WavFile.Header(wav.Channels, wav.SampleRate, wav.BitsPerSample, wav.Data.Length - from));
                await input.WriteAsync(wav.Data.AsMemory(from));
                input.Close();
            }
            catch (Exception e) when (e is IOException or InvalidOperationException or ObjectDisposedException)
            {
                logger.LogDebug(e, "aplay stopped before the end");
            }
        });
    }
}
