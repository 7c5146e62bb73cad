/*
 * Answers whether listening may proceed by comparing the requested permission flags against the
 * statuses the platform reports. Requests that include Speech go through a semaphore-guarded
 * check, which logs each newly missing permission once and remembers it in _noticed. Other
 * requests are decided directly. Every path completes the returned task, and an exception yields
 * Granted after a warning.
 */
using System.Threading;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.Audio;

namespace AlmeBex.Services;

public sealed partial class ListenPermissionGate : IListenPermissionGate
{
    public Task<ListenPermissionOutcome> EnsureListenPermissionsAsync(
        ListenPermissions needed, CancellationToken ct = default)
    {
        // RunContinuationsAsynchronously keeps code awaiting the returned task from running inline
        // inside TrySetResult on this method's thread.
        var tcs = new TaskCompletionSource<ListenPermissionOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);

        async void InnerAsync()
        {
            try
            {
                // Any request that contains Speech is evaluated as Microphone plus Speech,
                // whatever other flags it carries.
                if ((needed & ListenPermissions.Speech) != 0)
                {
                    var outcome = await EvaluateSpeechAsync(LastViewed("ask"));
                    tcs.TrySetResult(outcome);
                    return;
                }

                // Example: needed is Microphone and the microphone status is Denied, so missing is
                // Microphone and the outcome is Denied; nothing is logged on this path.
                var resolution = Decide(_platform, needed);
                tcs.TrySetResult(resolution.outcome);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "ListenPermissionGate failed; proceeding without gate.");
                tcs.TrySetResult(ListenPermissionOutcome.Granted);
            }
        }

        // InnerAsync runs synchronously up to its first await, so a microphone-only request
        // returns a task that is already completed.
        InnerAsync();
        return tcs.Task;
    }

    private readonly IListenPermissionPlatform _platform;
    private readonly IAppSettingsLauncher _settings;
    private readonly ILogger<ListenPermissionGate> _logger;
    private readonly SemaphoreSlim _oneAtATime = new(1, 1);
    /// <summary>
    /// Accumulates the missing flags found by speech checks so that each is logged only once; no
    /// member here clears it.
    /// </summary>
    private ListenPermissions _noticed = ListenPermissions.None;

    public ListenPermissionGate(
        IListenPermissionPlatform platform,
        IAppSettingsLauncher settings,
        ILogger<ListenPermissionGate> logger)
    {
        _platform = platform;
        _settings = settings;
        _logger = logger;
    }

    /// <summary>
    /// Rechecks only the microphone status on every read; the speech status does not affect it.
    /// </summary>
    public bool IsConfirmed => Decide(_platform, ListenPermissions.Microphone).outcome == ListenPermissionOutcome.Granted;

    public Task<ListenPermissionOutcome> TryPermitListenAsync(CancellationToken ct = default) =>
        EnsureListenPermissionsAsync(ListenPermissions.Microphone, ct);

    /// <summary>The permissions already reported missing, logged with the stage reading them.</summary>
    private ListenPermissions LastViewed(string stage)
    {
        _logger.LogDebug("Listen permissions at {Stage}: already noticed {Noticed}", stage, _noticed);
        return _noticed;
    }

    /// <summary>
    /// Speech recognition needs the microphone too. One check at a time; a missing permission is
    /// logged the first time it is noticed.
    /// </summary>
    private async Task<ListenPermissionOutcome> EvaluateSpeechAsync(ListenPermissions noticed)
    {
        await _oneAtATime.WaitAsync();
        try
        {
            var (outcome, missing) = Decide(_platform, ListenPermissions.Microphone | ListenPermissions.Speech);
            // Only bits not yet noticed are logged: with noticed Microphone and missing
            // Microphone|Speech, the message names Speech alone.
            if ((missing & ~noticed) != ListenPermissions.None)
                _logger.LogInformation("Listening lacks {Missing} (app settings can be opened: {CanOpen})",
                    missing & ~noticed, _settings.CanOpenAppSettings);
            _noticed |= missing;
            return outcome;
        }
        finally
        {
            _oneAtATime.Release();
        }
    }

    private static (ListenPermissionOutcome outcome, ListenPermissions missing) Decide(
        IListenPermissionPlatform platform, ListenPermissions needed)
    {
        var missing = ListenPermissions.None;
        if ((needed & ListenPermissions.Microphone) != 0 && platform.MicrophoneStatus != ListenPermissionStatus.Granted)
            missing |= ListenPermissions.Microphone;
        if ((needed & ListenPermissions.Speech) != 0 && platform.SpeechStatus != ListenPermissionStatus.Granted)
            missing |= ListenPermissions.Speech;
        return (missing == ListenPermissions.None ? ListenPermissionOutcome.Granted : ListenPermissionOutcome.Denied, missing);
    }
}
