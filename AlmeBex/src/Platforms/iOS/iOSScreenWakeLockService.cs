/*
 * Reference-counts requests to keep the screen awake under a lock. The first request disables the
 * idle timer, and the last release enables it again.
 */
using UIKit;
using AlmeBex.Services;

namespace AlmeBex.Platforms.iOS;

public class iOSScreenWakeLockService : IScreenWakeLockService
{
    private readonly object _gate = new();
    private int _refCount;

    public void RequestActive()
    {
        lock (_gate)
        {
            _refCount++;
            // Only the change from zero to one touches the idle timer; with no shared application,
            // the count still rises.
            if (_refCount == 1 && UIApplication.SharedApplication != null)
                UIApplication.SharedApplication.IdleTimerDisabled = true;
        }
    }

    public void RequestRelease()
    {
        lock (_gate)
        {
            // Extra releases are ignored, so the count never goes below zero.
            if (_refCount == 0) return;
            _refCount--;
            if (_refCount == 0 && UIApplication.SharedApplication != null)
                UIApplication.SharedApplication.IdleTimerDisabled = false;
        }
    }
}
