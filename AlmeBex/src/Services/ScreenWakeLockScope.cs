using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using AlmeBex.Core.Screen;

namespace AlmeBex.Services;

/// <summary>
/// Session-scoped owner of the device wake lock. <see cref="Set"/> and <see cref="Release"/>
/// come from view-model state — the record button, playback running, analysis state — so
/// the lock follows what the app is doing rather than the lifetime of any one view.
/// The interaction watcher lives exactly as long as a deadline is armed.
/// </summary>
internal sealed class ScreenWakeLockScope {
	private readonly IScreenWakeLockService _service;
	private readonly ScreenHoldPolicy _policy;
	private readonly DispatcherQueue _dispatcher;
	private DispatcherQueueTimer? _timer;
	private bool _holding;

	/// <summary>
	/// Interaction report for the idle watcher. Static because the writer
	/// (<see cref="ZenListGameViewModel"/>) is constructed where DI isn't in scope.
	/// </summary>
	internal static event EventHandler UserActivity;
	/// <summary>
	/// The sender is always null. Every subscribed scope hears every report.
	/// </summary>
	internal static void NotifyUserActivity() => UserActivity?.Invoke(null, EventArgs.Empty);

	public ScreenWakeLockScope(IServiceProvider services) {
		// If no service is registered, a no-op service stands in, so Set and Release still work.
		_service = services.GetService<IScreenWakeLockService>() ?? new NoOpScreenWakeLockService();
		_policy = services.GetService<ScreenHoldPolicy>() ?? new();
		// This captures the constructing thread's queue, so the scope must be created on the UI
		// thread for the timer to work.
		_dispatcher = DispatcherQueue.GetForCurrentThread();
	}

	public void Acquire() => Set(_policy.Wanted);

	public void Release() => Set(_policy.StopHolding());

	public void Set(bool wanted) {
		// Nothing changes unless the policy reports a change.
		if (!_policy.Pulse(wanted)) return;
		if (_policy.Dormant) {
			StopWatching();
			if (_holding) {
				_service.RequestRelease();
				_holding = false;
			}
		}
		else {
			StartWatching();
			if (!_holding) ApplyHold();
		}
	}

	private void OnUserActivity(object sender, EventArgs e) {
		if (!_policy.Observe()) return;
		_timer?.Start();
		if (!_holding) ApplyHold();
	}

	private void StartWatching() {
		if (_timer is null) {
			_timer = _dispatcher.CreateTimer();
			_timer.IsRepeating = false;
			// The timer is one-shot. It releases only if the lock is still held and the user has
			// not interacted recently.
			_timer.Tick += (_, _) => { if (_holding && !_policy.RecentlyObserved) Release(); };
		}
		_timer.Interval = ScreenHoldPolicy.IdleTimeout;
		_timer.Start();
		UserActivity += OnUserActivity;
	}

	private void StopWatching() {
		UserActivity -= OnUserActivity;
		_timer?.Stop();
	}

	private void ApplyHold() {
		// This stores whatever the service reports. A failed acquire leaves _holding false, so the
		// next activity or Set tries again.
		_holding = _service.Acquire();
	}
}
