using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.Audio;
using AlmeBex.Core.Audio.Pitch;
using AlmeBex.Core.CloudBackend.Data.Blob;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.Models;
using AlmeBex.Services;

namespace AlmeBex.ViewModels;

/// <summary>One word of the card being trimmed; <see cref="PairId"/> is its index in the reference text.</summary>
public sealed partial class CardWordDisplay : ObservableObject
{
    public required int PairId { get; init; }
    public required string Text { get; init; }

    [ObservableProperty] private bool isDeleted;
}

/// <summary>
/// Trims one card of a reading: the stretch of the recording behind a group of words
/// (<see cref="CardTrimRequest"/>). Shows that stretch as a waveform, lets the boundaries be nudged,
/// plays from a tapped bar and marks words to leave out.
/// </summary>
public sealed partial class CardTrimViewModel : ObservableObject
{
    private const double BarPitch = 4.0;
    private const int MinBars = 24;
    private const int MaxBars = 240;
    /// <summary>How far a boundary may be moved beyond the card's own segment.</summary>
    private static readonly TimeSpan Margin = TimeSpan.FromSeconds(2);

    private readonly ISessionRepository _sessions;
    private readonly IBlobStorageService _blobs;
    private readonly IAudioService _audio;
    private readonly IAudioDecoder _decoder;
    private readonly ILogger<CardTrimViewModel> _logger;

    private CardTrimRequest? _request;
    private PcmAudio? _pcm;
    private string? _localPath;
    private IPlaybackSession? _playback;
    private int _bars = 80;
    private TimeSpan _segmentStart;
    private TimeSpan _segmentEnd;

    public CardTrimViewModel(ISessionRepository sessions, IBlobStorageService blobs, IAudioService audio,
        IAudioDecoder decoder, ILogger<CardTrimViewModel> logger)
    {
        _sessions = sessions;
        _blobs = blobs;
        _audio = audio;
        _decoder = decoder;
        _logger = logger;
    }

    public ObservableCollection<TrimBarVm> Bars { get; } = [];
    public ObservableCollection<CardWordDisplay> Words { get; } = [];

    [ObservableProperty] private bool isLoading;
    [ObservableProperty] private string? errorMessage;
    [ObservableProperty] private TimeSpan clipStart;
    [ObservableProperty] private TimeSpan clipEnd;

    public string ClipText => $"{ClipStart.TotalSeconds:0.00}s – {ClipEnd.TotalSeconds:0.00}s";

    /// <summary>Chooses the card <see cref="LoadAsync"/> opens.</summary>
    public void Initialize(CardTrimRequest request) => _request = request;

    /// <summary>Reads the session's recording and alignment and shows the card's stretch and words.</summary>
    public async Task LoadAsync()
    {
        if (_request is not { } request)
            return;
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            var session = await _sessions.GetByIdAsync(request.SessionId)
                ?? throw new InvalidOperationException("The reading no longer exists.");
            var analysis = await _sessions.GetAnalysisAsync(request.SessionId);
            var segments = Deserialize<TranscriptSegment>(analysis?.TranscriptJson);
            var alignments = Deserialize<CharAlignment>(analysis?.AlignmentJson);

            Words.Clear();
            foreach (var a in alignments.Where(a => a.ReferenceIndex >= request.FirstUnit && a.ReferenceIndex <= request.LastUnit
                                                    && a.Kind != AlignmentType.Inserted))
                Words.Add(new CardWordDisplay { PairId = a.ReferenceIndex, Text = a.Expected ?? a.Said ?? "" });

            var path = session.RecordingBlobPath ?? throw new InvalidOperationException("The reading has no recording.");
            _localPath = Path.Combine(Path.GetTempPath(), $"almebex-card-{Guid.NewGuid():N}{Path.GetExtension(path)}");
            await using (var source = await _blobs.DownloadAsync(path))
            await using (var file = File.Create(_localPath))
                await source.CopyToAsync(file);
            _pcm = await _decoder.DecodeFileAsync(_localPath);

            var duration = Duration;
            if (request.SegmentIndex >= 0 && request.SegmentIndex < segments.Count)
            {
                ClipStart = segments[request.SegmentIndex].Start;
                ClipEnd = segments[request.SegmentIndex].End;
            }
            else
            {
                ClipStart = TimeSpan.Zero;
                ClipEnd = duration;
            }
            (_segmentStart, _segmentEnd) = (ClipStart, ClipEnd);
            RebuildBars();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Loading card {Segment} of reading {SessionId} failed", request.SegmentIndex, request.SessionId);
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Fits the bar count to the waveform's width, one bar per 4 px.</summary>
    public void OnWaveformSizeChanged(double width)
    {
        var bars = Math.Clamp((int)(width / BarPitch), MinBars, MaxBars);
        if (bars == _bars)
            return;
        _bars = bars;
        RebuildBars();
    }

    /// <summary>Moves the "start" or "end" boundary by <paramref name="seconds"/>, staying around the card's segment.</summary>
    public void NudgeBoundary(string boundary, double seconds)
    {
        var delta = TimeSpan.FromSeconds(seconds);
        if (string.Equals(boundary, "start", StringComparison.OrdinalIgnoreCase))
            ClipStart = Clamp(ClipStart + delta, TimeSpan.Zero, ClipEnd);
        else if (string.Equals(boundary, "end", StringComparison.OrdinalIgnoreCase))
            ClipEnd = Clamp(ClipEnd + delta, ClipStart, Duration);
        RebuildBars();
    }

    /// <summary>Plays the recording from the tapped bar.</summary>
    public async void SeekThroughBar(TrimBarVm bar)
    {
        if (_localPath is null)
            return;
        try
        {
            _playback ??= await _audio.CreatePlaybackSession(_localPath);
            await _playback.SeekToAsync(bar.Seconds);
            await _playback.PlayAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Playing the card failed");
            ErrorMessage = ex.Message;
        }
    }

    /// <summary>Marks the word left out of the card, or takes it back.</summary>
    public Task ToggleDeleteAsync(int pairId)
    {
        if (Words.FirstOrDefault(w => w.PairId == pairId) is { } word)
            word.IsDeleted = !word.IsDeleted;
        return Task.CompletedTask;
    }

    [ObservableProperty] private string? statusMessage;

    /// <summary>
    /// Saves the trim as the session's recording: the stretch of the card's segment moved out of
    /// its boundaries and each left-out word's share of the card are cut, so playback and reanalysis
    /// use what is left.
    /// </summary>
    public async Task ApplyAsync()
    {
        if (_request is not { } request || _pcm is not { } pcm) return;
        var cuts = new List<AudioRange>();
        if (ClipStart > _segmentStart) cuts.Add(new AudioRange(_segmentStart, ClipStart));
        if (ClipEnd < _segmentEnd) cuts.Add(new AudioRange(ClipEnd, _segmentEnd));
        var share = Words.Count == 0 ? TimeSpan.Zero : (ClipEnd - ClipStart) / Words.Count;
        cuts.AddRange(Words.Select((w, i) => (w, i)).Where(x => x.w.IsDeleted)
            .Select(x => new AudioRange(ClipStart + share * x.i, ClipStart + share * (x.i + 1))));
        if (cuts.Count == 0) return;
        IsLoading = true;
        try
        {
            Stop();
            await RecordingEditorViewModel.SaveCutAsync(_sessions, request.SessionId, pcm, cuts);
            StatusMessage = "Saved: the reading now plays the trimmed recording.";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Saving the trim of reading {SessionId} failed", request.SessionId);
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Stops playback when the page is left.</summary>
    public void Stop()
    {
        if (_playback is { } playback)
        {
            _ = playback.PauseAsync();
            _ = playback.DisposeAsync();
            _playback = null;
        }
    }

    partial void OnClipStartChanged(TimeSpan value) => OnPropertyChanged(nameof(ClipText));

    partial void OnClipEndChanged(TimeSpan value) => OnPropertyChanged(nameof(ClipText));

    private TimeSpan Duration => _pcm is { SampleRate: > 0 } pcm
        ? TimeSpan.FromSeconds((double)pcm.Samples.Length / pcm.SampleRate)
        : TimeSpan.Zero;

    /// <summary>The bars cover the clip plus a margin either side; those inside the clip are selected.</summary>
    private void RebuildBars()
    {
        Bars.Clear();
        if (_pcm is not { SampleRate: > 0 } pcm)
            return;
        var from = Clamp(ClipStart - Margin, TimeSpan.Zero, Duration);
        var to = Clamp(ClipEnd + Margin, from, Duration);
        var first = (int)(from.TotalSeconds * pcm.SampleRate);
        var count = Math.Max(0, (int)(to.TotalSeconds * pcm.SampleRate) - first);
        var window = new PcmAudio { SampleRate = pcm.SampleRate, Samples = pcm.Samples.AsSpan(first, Math.Min(count, pcm.Samples.Length - first)).ToArray() };
        var levels = PcmAudioWaveform.Amplitudes(window, _bars);
        for (var i = 0; i < levels.Length; i++)
        {
            var at = from + (to - from) * ((i + 0.5) / levels.Length);
            Bars.Add(new TrimBarVm { Level = (float)Math.Max(0.05, levels[i]), Seconds = at.TotalSeconds, Selected = at >= ClipStart && at <= ClipEnd });
        }
    }

    private static TimeSpan Clamp(TimeSpan value, TimeSpan min, TimeSpan max) => value < min ? min : value > max ? max : value;

    private static List<T> Deserialize<T>(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return [];
        try
        {
            return JsonSerializer.Deserialize<List<T>>(json, AlignmentJson.Options) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }
}
