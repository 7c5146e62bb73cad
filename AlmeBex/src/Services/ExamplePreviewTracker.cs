using AlmeBex.Core.CloudBackend.Auth;

namespace AlmeBex.Services;

/// <summary>The example-library preview a new account runs before its own library.</summary>
public sealed partial class ExamplePreviewTracker(LocalOnboardingStore store, IAuthService auth)
{
    /// <summary>A take recorded during the preview ends the preview run: the reader has used the real thing.</summary>
    public void ReleaseMicIfPreviewing() => store.EndExamplePreview(auth.CurrentUserId);
}
