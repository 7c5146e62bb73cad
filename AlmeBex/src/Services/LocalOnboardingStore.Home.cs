using AlmeBex.Core.Onboarding;

namespace AlmeBex.Services;

/// <summary>The Home checklist as the Home page reads and changes it.</summary>
public sealed partial class LocalOnboardingStore
{
    private const string HomeVideoShownProperty = "video-shown";

    /// <summary>The checklist steps already reported for the account.</summary>
    public IReadOnlyCollection<HomeChecklistStep> LoadReportedSteps(Guid? authUserId) =>
        (LoadHomeState(authUserId)?.Reported ?? [])
            .Select(r => Enum.TryParse<HomeChecklistStep>(r, ignoreCase: true, out var step) ? step : (HomeChecklistStep?)null)
            .OfType<HomeChecklistStep>().ToList();

    /// <summary>When the account's example preview started; null when it runs none.</summary>
    public DateTimeOffset? ExamplePreviewStartedAt(Guid? authUserId)
    {
        lock (_preview) return authUserId is { } id && _preview.TryGetValue(id.ToString(), out var at) ? at : null;
    }

    public bool IsChecklistHidden(Guid? authUserId) => LoadHomeState(authUserId)?.Dismissed == true;

    public Task SetChecklistHiddenAsync(Guid authUserId) => Task.Run(() => DismissHomeChecklist(authUserId));

    public bool WasVideoShown(Guid? authUserId) =>
        Account(ReadRoot(), KeyOf(authUserId))[HomeVideoShownProperty]?.GetValue<bool>() == true;

    public Task SetVideoShownAsync(Guid authUserId) => Task.Run(() =>
    {
        var root = ReadRoot();
        Account(root, KeyOf(authUserId))[HomeVideoShownProperty] = true;
        WriteRoot(root);
    });
}
