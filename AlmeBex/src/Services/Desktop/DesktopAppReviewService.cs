// Stand-in for the store's review sheet, which a desktop build has none of: every request is
// declined, so the review prompts' rules run and nothing is shown.
namespace AlmeBex.Services.Desktop;

public sealed class DesktopAppReviewService : IAppReviewService
{
    public Task<bool> RequestReviewAsync(CancellationToken ct = default) => Task.FromResult(false);
}
