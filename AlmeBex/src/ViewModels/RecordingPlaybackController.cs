using System;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Data.Blob;
using AlmeBex.Services;

namespace AlmeBex.ViewModels;

/// <summary>
/// Plays the stored recording of a chapter. The recording is copied from the blob store into a temp file first, then played.
/// </summary>
public partial class RecordingPlaybackController : ObservableObject, IAsyncDisposable
{
	private const string RecordingsBucket = "recordings";

	private readonly IAudioService _audio;
	private readonly IBlobStorageService _blobs;
	private readonly ILogger _logger;
	private readonly string _blobPath;

	private string? _localPath;
	private bool _localPathIsTemp;
	private IPlaybackSession? _session;
	private bool _paused;

	[ObservableProperty]
	private bool isPlaying;

	[ObservableProperty]
	private bool isBusy;

	[ObservableProperty]
	private bool isLoaded;
	[ObservableProperty]
	private double positionSeconds;
	[ObservableProperty]
	private double durationSeconds;
	[ObservableProperty]
	private string elapsedText = "0:00";

	[ObservableProperty]
	private string totalText = "0:00";
	[ObservableProperty]
	private string? errorMessage;

	/// <summary>
	/// Raised when playback of a freshly-created session begins.
	/// </summary>
	public event System.EventHandler? Started;

	public RecordingPlaybackController(IAudioService audio, IBlobStorageService blobs, ILogger logger, string blobPath)
	{
		_audio = audio;
		_blobs = blobs;
		_logger = logger;
		_blobPath = blobPath;
	}

	/// <summary>
	/// Whether there's a recording blob to play at all.
	/// </summary>
	public bool HasRecording => _blobPath != null;

	[RelayCommand]
	private async Task PlayPauseAsync()
	{
		// Ignoring input while busy keeps a second tap during the download from starting another
		// session.
		if (IsBusy || !HasRecording)
		{
			return;
		}

		if (_session == null)
		{
			await StartAsync();
			return;
		}

		var session = _session;
		if (IsPlaying)
		{
			// IsPlaying is cleared before awaiting the pause so the tracking loop exits on its
			// next pass.
			IsPlaying = false;
			await session.PauseAsync();
			_paused = true;
			UpdateProgress(session);
		}
		else
		{
			if (!_paused)
			{
				// playback ran to the end - start again from the beginning
				await session.SeekToAsync(0);
			}

			await session.PlayAsync();
			_paused = false;
			// IsPlaying must be true before the tracking loop starts, or the loop exits at once.
			IsPlaying = true;
			_ = TrackProgressAsync(session);
		}
	}

	/// <summary>
	/// Seeks to an arbitrary position - resumes from there if the clip was paused.
	/// </summary>
	public async Task SeekToAsync(double seconds)
	{
		if (IsBusy || !HasRecording)
		{
			return;
		}

		if (_session == null)
		{
			await StartAsync();
		}

		var session = _session;
		// StartAsync leaves _session null when loading fails.
		if (session == null)
		{
			return;
		}

		await session.SeekToAsync(seconds);
		UpdateProgress(session);
		if (_paused)
		{
			await session.PlayAsync();
			_paused = false;
			IsPlaying = true;
			_ = TrackProgressAsync(session);
		}
	}

	/// <summary>
	/// Loads the recording from the blob store (re-using an already-downloaded temp file if this controller has one), opens a playback session
	/// and starts playback.
	/// </summary>
	private async Task StartAsync()
	{
		IsBusy = true;
		ErrorMessage = null;
		try
		{
			// The temp file is downloaded once and reused by later sessions; if the download
			// throws, _localPath stays null and the next start tries again.
			_localPath ??= await DownloadToTempFileAsync();
			_session = await _audio.CreatePlaybackSession(_localPath);
			await _session.PlayAsync();
			_paused = false;
			IsLoaded = true;
			IsPlaying = true;

			Started?.Invoke(this, System.EventArgs.Empty);
			_ = TrackProgressAsync(_session);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to load or play chapter recording from blob storage");
			IsLoaded = false;
			IsPlaying = false;
			ErrorMessage = ex.Message;
		}
		finally
		{
			IsBusy = false;
		}
	}

	/// <summary>
	/// Keeps the progress properties in step with the session while it plays, and notices when playback reaches the end.
	/// </summary>
	private async Task TrackProgressAsync(IPlaybackSession session)
	{
		// The loop stops once playback is paused or ended, or once the controller holds a
		// different session or none, so a loop left over from an earlier session never writes
		// progress.
		while (IsPlaying && _session == session)
		{
			UpdateProgress(session);
			// The duration check keeps a session whose duration still reads 0 from counting as
			// finished at position 0.
			if (session.DurationSeconds > 0 && session.PositionSeconds >= session.DurationSeconds)
			{
				IsPlaying = false;
				// With _paused false and no playback, the next play/pause starts again from the
				// beginning.
				_paused = false;
				return;
			}

			await Task.Delay(100);
		}
	}

	/// <summary>
	/// Updates the audio progress values from the playback session.
	/// </summary>
	/// <param name="session">The session to read the position and duration from.</param>
	private void UpdateProgress(IPlaybackSession session)
	{
		PositionSeconds = session.PositionSeconds;
		DurationSeconds = session.DurationSeconds;

		ElapsedText = FormatElapsedPosition(PositionSeconds);
		TotalText = FormatElapsedPosition(DurationSeconds);
	}

	/// <summary>
	/// Copies the recording blob to a temp file so the audio element can open it.
	/// </summary>
	private async Task<string> DownloadToTempFileAsync()
	{
		var tempPath = Path.Combine(Path.GetTempPath(), $"almebex-{System.Guid.NewGuid():N}.mp3");
		await using var stream = await _blobs.DownloadAsync(_blobPath);
		await using var fileStream = File.Create(tempPath);
		await stream.CopyToAsync(fileStream);
		_localPathIsTemp = true;
		return tempPath;
	}
	/// <summary>
	/// Disposing the playback session stops playback; the downloaded temp file is then removed.
	/// </summary>
	public async ValueTask DisposeAsync()
	{
		if (_session != null)
		{
			await _session.DisposeAsync();
			// Clearing the field also ends any running tracking loop.
			_session = null;
		}

		if (_localPathIsTemp && _localPath != null && File.Exists(_localPath))
		{
			try
			{
				File.Delete(_localPath);
			}
			catch (IOException)
			{
				// best-effort - the OS will reap the temp file eventually
			}
		}
	}

	/// <summary>
	/// Converts a number of seconds to a string representing the audio time to be displayed in the audio player panel.
	/// </summary>
	/// <param name="seconds">Number of seconds to convert to a time string.</param>
	/// <returns>A time representation of the seconds value provided.</returns>
	private static string FormatElapsedPosition (double seconds)
	{
		var span = System.TimeSpan.FromSeconds(seconds);

		// For example 3725 seconds gives "1:02:05" and 65 seconds gives "1:05"; hours are
		// truncated, not rounded.
		if (span.TotalHours >= 1)
		{
			return $"{(int) span.TotalHours}:{span.Minutes:00}:{span.Seconds:00}";
		}
		else
		{
			return $"{span.Minutes}:{span.Seconds:00}";
		}
	}
}
