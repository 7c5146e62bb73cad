using AlmeBex.Core.CloudBackend.Auth;

namespace AlmeBex.Services;

/// <summary>Records how far the signed-in account got along the first-run fast path.</summary>
public sealed class FirstRunFastPathTracker(LocalOnboardingStore store, IAuthService auth)
{
    /// <summary>A family was just created here, and the first-run page has not opened since.</summary>
    public bool IsDue { get; private set; }

    /// <summary>The first-run page is to open once the new family exists.</summary>
    public void MarkDue() => IsDue = true;

    /// <summary>The first-run page was shown.</summary>
    public void MarkSeen()
    {
        IsDue = false;
        store.SetFastPathStep(auth.CurrentAuthUserId, FirstRunStep.Seen);
    }
}
