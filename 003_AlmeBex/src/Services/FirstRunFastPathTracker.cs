using AlmeBex.Core.CloudBackend.Auth;

namespace AlmeBex.Services;

/// <summary>Records how far the signed-in account got along the first-run fast path.</summary>
public sealed class FirstRunFastPathTracker(LocalOnboardingStore store, IAuthService auth)
{
    /// <summary>The first-run page was shown.</summary>
    public void MarkSeen() => store.SetFastPathStep(auth.CurrentAuthUserId, FirstRunStep.Seen);
}
