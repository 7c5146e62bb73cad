using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.Audio;
using AlmeBex.Core.Audio.Pitch;
using AlmeBex.Core.CloudBackend.Data.Blob;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Services;
using BackendAnalysis = AlmeBex.Core.CloudBackend.Models.Analysis;

namespace AlmeBex.ViewModels;

/// <summary>
/// Marker editing for a session's original recording. Loads the original WAV, builds the
/// waveform, lets the user mark remove-ranges and preview the result through the shared playback
/// controller, then on Apply re-encodes, swaps it in for the session and re-times the snippets.
/// </summary>
public partial class RecordingEditorViewModel : ObservableObject
{
    private readonly ISessionRepository _sessions;
    private readonly IBlobStorageService _blobs;
    private readonly IAudioService _audio;
    private readonly IReadingReanalysisService _reanalysis;
    private readonly IAudioDecoder _decoder;
    private readonly ILogger<RecordingEditorViewModel> _logger;

    // The waveform packs its own bars — Uno's StackLayout re-measures a Margin-ed child on every
    // render inside a horizontal scroller (Android OOM), so bars are panned with a TranslateTransform
    // and only rebuilt on a real zoom change.
    private const double BarPitch = 4.0;
    private const int MinBuckets = 40;
    private const int MaxBuckets = 400;

    private string _language = "en";
    private string? _localPath;
    private PcmAudio? _decoded;
    private IReadOnlyList<string> _referenceTokens = [];
    private int _buckets;
    private string? _previewPath;

    public RecordingEditorViewModel(ISessionRepository sessions, IBlobStorageService blobs,
        IAudioService audio, IReadingReanalysisService reanalysis, ILogger<RecordingEditorViewModel> logger,
        IAudioDecoder decoder)
    {
        _sessions = sessions; _blobs = blobs; _audio = audio; _reanalysis = reanalysis; _logger = logger; _decoder = decoder;
        WaveformBars = [];
        Cuts = [];
    }

    /// <summary>The canvas's bars, panned by a transform rather than re-measured.</summary>
    public ObservableCollection<WaveformBarVm> WaveformBars { get; }

    [ObservableProperty] private RecordingPlaybackController? playback;
    [ObservableProperty] private string? bookTitle;

    [ObservableProperty] private bool isLoading;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private string? errorMessage;

    [ObservableProperty] private bool isLoaded;
    [ObservableProperty] private bool hasOriginal;

    /// <summary>
    /// Both clocks start formatted from zero so the view shows a time before anything loads.
    /// </summary>
    [ObservableProperty] private string totalDurationText = FormatSeconds(TimeSpan.Zero);
    [ObservableProperty] private string resultDurationText = FormatSeconds(TimeSpan.Zero);

    public ObservableCollection<CutVm> Cuts { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingCut))]
    [NotifyPropertyChangedFor(nameof(PendingCutText))]
    private TimeSpan? pendingCutStart;
    public bool HasPendingCut => PendingCutStart != null;
    public string PendingCutText => PendingCutStart is { } s ? FormatSeconds(s) : string.Empty;

    public bool HasCuts => Cuts.Count > 0;

    /// <summary>Apply only when something has actually been cut or trimmed.</summary>
    public bool CanApply => Cuts.Count > 0 && !IsBusy;

    /// <summary>True when the cuts would remove the entire recording.</summary>
    public bool RemovesEverything { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PlayheadText))]
    private double playheadSeconds;

    /// <summary>The playhead as a clock under the waveform.</summary>
    public string PlayheadText => FormatSeconds(TimeSpan.FromSeconds(PlayheadSeconds));

    /// <summary>Rebuilds the waveform for the canvas width so zooming reveals resolution rather
    /// than blowing a fixed density up — fewer bars when zoomed in, more detail when zoomed out.</summary>
    public void SetWaveformWidth(double pixels)
    {
        if (_decoded == null) return;
        // The bar count follows the canvas width at one bar per 4 px, clamped to 40–400. For
        // example, 1000 px gives 250 bars, 100 px gives 40 and 2000 px gives 400. When the count
        // is unchanged, the rebuild is skipped.
        int buckets = Math.Clamp((int)(pixels / BarPitch), MinBuckets, MaxBuckets);
        if (buckets == _buckets) return;
        _buckets = buckets;
        RebuildWaveform();
    }

    /// <summary>The session that previews the marked cuts.</summary>
    private IPlaybackSession? _previewSession;

    /// <summary>Raised after Apply with the new snippet duration, so the home playback controller can
    /// reload if it had this recording loaded.</summary>
    public event EventHandler<double>? Applied;

    private void OnPlaybackPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The controller's playhead is mirrored here because marking and trimming read
        // PlayheadSeconds. Without a controller it reads 0.
        if (e.PropertyName == nameof(RecordingPlaybackController.PositionSeconds))
            PlayheadSeconds = Playback?.PositionSeconds ?? 0;
    }

    private Guid _sessionId;

    /// <summary>
    /// Loads the session's recording as it plays now (the edited copy once there is one): the
    /// waveform, the playback and the clocks.
    /// </summary>
    public async Task LoadAsync(RecordingEditRequest request)
    {
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            _sessionId = request.SessionId;
            BookTitle = request.BookTitle;
            _language = request.BookLanguage ?? _language;
            var session = await _sessions.GetByIdAsync(request.SessionId)
                ?? throw new InvalidOperationException("The reading no longer exists.");
            var blob = session.RecordingBlobPath ?? throw new InvalidOperationException("The reading has no recording.");
            HasOriginal = session.OriginalRecordingBlobPath is { } original && original != blob;
            TryDelete(_localPath);
            _localPath = Path.Combine(Path.GetTempPath(), $"almebex-edit-{Guid.NewGuid():N}{Path.GetExtension(blob)}");
            await using (var source = await _blobs.DownloadAsync(blob))
            await using (var file = File.Create(_localPath))
                await source.CopyToAsync(file);
            _decoded = await _decoder.DecodeFileAsync(_localPath);
            if (Playback is { } old) old.PropertyChanged -= OnPlaybackPropertyChanged;
            Playback = new RecordingPlaybackController(_audio, _blobs, _logger, blob);
            Playback.PropertyChanged += OnPlaybackPropertyChanged;
            Cuts.Clear();
            PendingCutStart = null;
            PlayheadSeconds = 0;
            TotalDurationText = FormatSeconds(TotalDuration);
            AfterCutsChanged();
            RebuildWaveform();
            IsLoaded = true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Loading the recording of {SessionId} for editing failed", request.SessionId);
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Cuts the marked ranges out, saves the result as the session's recording (playback and
    /// reanalysis use it from then on) and reloads it.
    /// </summary>
    [RelayCommand]
    private async Task ApplyAsync()
    {
        if (!CanApply || _decoded is null || RemovesEverything) return;
        IsBusy = true;
        OnPropertyChanged(nameof(CanApply));
        try
        {
            var seconds = await SaveCutAsync(_sessions, _sessionId, _decoded, Cuts.Select(c => c.Range));
            Applied?.Invoke(this, seconds);
            StatusMessage = $"Saved: the reading now plays the edited recording ({FormatSeconds(TimeSpan.FromSeconds(seconds))}).";
            await LoadAsync(new RecordingEditRequest(_sessionId, BookTitle ?? "", _language));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Saving the edited recording of {SessionId} failed", _sessionId);
            ErrorMessage = "The edited recording could not be saved.";
        }
        finally
        {
            IsBusy = false;
            OnPropertyChanged(nameof(CanApply));
        }
    }

    /// <summary>Writes <paramref name="audio"/> less <paramref name="cuts"/> as a WAV and swaps it in as the session's recording; returns its length in seconds.</summary>
    internal static async Task<double> SaveCutAsync(ISessionRepository sessions, Guid sessionId, PcmAudio audio, IEnumerable<AudioRange> cuts)
    {
        var kept = PcmAudioSlicer.Cut(audio, cuts);
        var path = Path.Combine(Path.GetTempPath(), $"almebex-edited-{sessionId:N}.wav");
        try
        {
            await using (var file = File.Create(path))
                WavWriter.Write(kept, file);
            await sessions.ReplaceRecordingAsync(sessionId, path);
        }
        finally
        {
            File.Delete(path);
        }
        return (double)kept.Samples.Length / kept.SampleRate;
    }

    [RelayCommand]
    private void MarkCutStart()
    {
        PendingCutStart = TimeSpan.FromSeconds(PlayheadSeconds);
    }

    [RelayCommand]
    private void MarkCutEnd()
    {
        if (PendingCutStart == null) return;
        var end = TimeSpan.FromSeconds(PlayheadSeconds);
        var start = (TimeSpan)PendingCutStart;
        if (end.TotalSeconds <= start.TotalSeconds) return; // an end at/behind the start is no cut
        // The pending start is cleared only after a cut is added. A rejected end keeps it, so the
        // user can move the playhead and mark the end again.
        AddCut(new AudioRange(start, end));
        PendingCutStart = null;
    }

    [RelayCommand]
    private void CancelPendingCut()
    {
        PendingCutStart = null;
    }

    /// <summary>Remove everything before the playhead.</summary>
    [RelayCommand]
    private void TrimStart()
    {
        var start = TimeSpan.FromSeconds(PlayheadSeconds);
        // With the playhead at zero there is nothing before it, so no empty range is added.
        if (start.TotalSeconds <= 0) return;
        AddCut(new AudioRange(TimeSpan.Zero, start));
        // A trim also drops any half-marked cut.
        PendingCutStart = null;
    }

    /// <summary>Remove everything after the playhead.</summary>
    [RelayCommand]
    private void TrimEnd()
    {
        var end = TimeSpan.FromSeconds(PlayheadSeconds);
        // With the playhead at or past the end there is nothing after it to remove.
        if (TotalDuration.TotalSeconds - end.TotalSeconds <= 0) return;
        AddCut(new AudioRange(end, TotalDuration));
        PendingCutStart = null;
    }

    [RelayCommand]
    private void RemoveCut(CutVm? cut)
    {
        if (cut == null) return;
        Cuts.Remove(cut);
        AfterCutsChanged();
    }

    [RelayCommand]
    private void ClearCuts()
    {
        Cuts.Clear();
        PendingCutStart = null;
        AfterCutsChanged();
    }

    private void AddCut(AudioRange range)
    {
        Cuts.Add(new CutVm(range, FormatSeconds(range.Start), FormatSeconds(range.End)));
        AfterCutsChanged();
    }

    private void AfterCutsChanged()
    {
        OnPropertyChanged(nameof(HasCuts));
        OnPropertyChanged(nameof(HasPendingCut));
        OnPropertyChanged(nameof(CanApply));
        RefreshResult();
        RebuildWaveform();
    }

    private void RefreshResult()
    {
        // Overlapping or out-of-bounds cuts are the Apply step's problem, not the counters' —
        // summing raw ranges here showed a negative result for perfectly fine cuts.
        var kept = PcmAudioSlicer.Keep(TotalDuration, Cuts.Select(c => c.Range));
        // The kept length comes from the slicer rather than a raw sum, so overlapping cuts are
        // counted once.
        var removedAll = kept.TotalSeconds <= 0;
        // This has a private setter with no generated notification, so the change is raised by
        // hand below.
        RemovesEverything = removedAll;
        ResultDurationText = removedAll
            ? "0:00 — removes everything"
            : FormatSeconds(kept);
        OnPropertyChanged(nameof(RemovesEverything));
    }

    private void RebuildWaveform()
    {
        if (_decoded == null)
        {
            WaveformBars.Clear();
            return;
        }
        // Without a width yet, the count falls back to 400 * 2.0 / 4 = 200 bars.
        _buckets = _buckets > 0 ? _buckets : (int)(MaxBuckets * 2.0 / BarPitch);
        var amplitudes = PcmAudioWaveform.Amplitudes(_decoded, _buckets);
        // Bars are rebuilt wholesale. Each sits at its bucket's centre as a fraction of the width,
        // so the first of 200 sits at 0.0025.
        WaveformBars.Clear();
        // The 0.05 floor keeps a near-silent bucket from collapsing to a hairline.
        for (int i = 0; i < amplitudes.Length; i++)
        {
            var at = TotalDuration * ((i + 0.5) / amplitudes.Length);
            WaveformBars.Add(new WaveformBarVm((float)Math.Max(0.05, amplitudes[i]),
                Cuts.Any(c => c.Range.Start <= at && at < c.Range.End), at));
        }
    }

    /// <summary>Length of the loaded original; zero before it loads.</summary>
    private TimeSpan TotalDuration => _decoded is { SampleRate: > 0 } d
        ? TimeSpan.FromSeconds((double)d.Samples.Length / d.SampleRate)
        : TimeSpan.Zero;

    private static string FormatSeconds(TimeSpan t) => $"{(int)t.TotalMinutes}:{t.Seconds:00}";

    private void TryDelete(string? path)
    {
        // A null or empty path means there is nothing to discard.
        if (string.IsNullOrEmpty(path)) return;
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex)
        {
            // A failed delete is only logged, so cleanup never throws into the caller.
            _logger.LogWarning(ex, "Discarding a canceled recording version failed: {Path}", path);
        }
    }
}
