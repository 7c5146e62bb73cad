/*
 * These are null-object implementations of the speech, settings, permission, review and capture
 * services. Each member returns a fixed value or an already finished task, ignores its arguments
 * and keeps no state.
 */
namespace AlmeBex.Services;

// Stand-ins the view models fall back to when no service was given: each does nothing and
// reports that nothing is available.

public sealed class NoOpTextToSpeechService : ITextToSpeechService
{
    public bool IsSupported => false;
    /// <summary>
    /// The reason is fixed text, so a caller that shows it gets a readable message even though the
    /// service never works.
    /// </summary>
    public string UnsupportedReason => "No speech voice on this device.";
    public bool IsSpeaking => false;
    public Task<IReadOnlyList<TtsVoice>> GetVoicesAsync(CancellationToken ct = default) => Task.FromResult<IReadOnlyList<TtsVoice>>([]);
    public Task SpeakAsync(string text, string voiceId, double rate, CancellationToken ct = default) => Task.CompletedTask;
    public void Stop() { }
    public bool SupportsPause => false;
    public void Pause() { }
    public void Resume() { }
    /// <summary>
    /// Both events have empty accessors, so subscriptions are dropped. The events never fire, and
    /// no handler is kept alive by this object.
    /// </summary>
    public event EventHandler? VoiceUnavailableOffline { add { } remove { } }
    public event Action<int, int>? UtteranceRangeSpoken { add { } remove { } }
}

/// <summary>Read-aloud settings that keep the defaults and remember nothing.</summary>
public sealed class NoOpReadAloudSettings : IReadAloudSettings
{
    /// <summary>
    /// Index 0 goes with a rate of 1.0. The setters ignore their input, so these values never
    /// change.
    /// </summary>
    public int SpeedIndex => 0;
    public double SpeedRate => 1.0;
    public bool Loop => false;
    public void SetVoice(string language, string? voiceId) { }
    public void SetSpeed(int speedIndex, bool loop) { }
    public void MigrateLegacyVoice(IReadOnlyList<TtsVoice> deviceVoices) { }
}

public sealed class NoOpReadingReportSettings : IReadingReportSettings
{
    /// <summary>
    /// This is always the default layout, whatever SetLayout was given.
    /// </summary>
    public ReadingReportLayout Layout => ReadingReportLayout.Default;
    public void SetLayout(ReadingReportLayout layout) { }
}

public sealed class NoOpReadingAppearanceSettings : IReadingAppearanceSettings
{
    public event EventHandler? Changed { add { } remove { } }
    /// <summary>
    /// Every call returns the Paper scheme, the default type scale and size step 0. Changed never
    /// fires because nothing can change.
    /// </summary>
    public string SchemeId => Core.Appearance.ReadingSchemes.Paper;
    public string LevelId => Core.Appearance.ReadingTypeScales.Default.Id;
    public int SizeStep => 0;
    public void SetScheme(string schemeId) { }
    public void SetLevel(string levelId) { }
    public void SetSizeStep(int step) { }
}

public sealed class NoOpAppSettingsLauncher : IAppSettingsLauncher
{
    /// <summary>
    /// Both are false, so no settings page is offered.
    /// </summary>
    public bool CanOpenAppSettings => false;
    public bool CanOpenVoiceInstallSettings => false;
}

/// <summary>No gate: listening is never held back.</summary>
public sealed class NoOpListenPermissionGate : IListenPermissionGate
{
    /// <summary>
    /// Every check passes whatever flags are asked for. IsConfirmed is true and both methods return
    /// Granted without any prompt.
    /// </summary>
    public bool IsConfirmed => true;
    public Task<ListenPermissionOutcome> EnsureListenPermissionsAsync(ListenPermissions needed, CancellationToken ct = default) =>
        Task.FromResult(ListenPermissionOutcome.Granted);
    public Task<ListenPermissionOutcome> TryPermitListenAsync(CancellationToken ct = default) =>
        Task.FromResult(ListenPermissionOutcome.Granted);
}

public sealed class NoOpAppReviewPrompts : IAppReviewPrompts
{
    /// <summary>
    /// False means no review prompt was shown. The after-session hook ignores the score.
    /// </summary>
    public Task<bool> RequestFromSettingsAsync(CancellationToken ct = default) => Task.FromResult(false);
    public Task MaybeAfterPeakSessionAsync(double? scorePct, CancellationToken ct = default) => Task.CompletedTask;
}

public sealed class NoOpVideoCaptureService : IVideoCaptureService
{
    /// <summary>
    /// The camera permission is always refused. Capture ignores maxSeconds and reports
    /// UnavailableDesktop.
    /// </summary>
    public Task<bool> RequestCameraPermissionAsync() => Task.FromResult(false);
    public Task<VideoCaptureResult> CaptureVideoAsync(int maxSeconds = Core.Oral.OralVideoPolicy.MaxSeconds, CancellationToken ct = default) =>
        Task.FromResult(new VideoCaptureResult(Core.Oral.OralVideoCaptureOutcome.UnavailableDesktop));
}

/// <summary>
/// This class is empty because IHeifImageConverter declares no members.
/// </summary>
public sealed class NoOpHeifImageConverter : IHeifImageConverter
{
}
