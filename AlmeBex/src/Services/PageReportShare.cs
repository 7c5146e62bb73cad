using Microsoft.Extensions.Logging;

namespace AlmeBex.Services;

/// <summary>Where a report's photo came from, as far as the app can tell.</summary>
public enum PhotoOrigin
{
    Unknown,
    Original,
    /// <summary>The photo looks like a picture of a screen or a print, not of the child's own page.</summary>
    ReproductionSuspected,
}

/// <summary>
/// Shares a captured report page (a portfolio or dashboard) through the platform share sheet,
/// for the given audience, and records capture failures.
/// </summary>
public sealed class PageReportShare : IShareService
{
    private readonly IShareService? _share;
    private readonly ILogger _logger = SerilogLoggerFactory.CreateLogger<PageReportShare>();

    public PageReportShare(IShareService? share) : this("parent", share, () => null) { }

    /// <param name="role">Who the report is for ("parent", "teacher").</param>
    /// <param name="request">The report being shown, for the share's title.</param>
    public PageReportShare(string role, IShareService? share, Func<object?> request)
    {
        Role = role;
        Request = request;
        _share = share;
    }

    public string Role { get; }

    public Func<object?> Request { get; }

    public PhotoOrigin PhotoOrigin { get; set; }

    public bool IsSupported => _share is { IsSupported: true };

    public Task<bool> ShareFilesAsync(IReadOnlyList<string> filePaths, string title, string text) =>
        _share?.ShareFilesAsync(filePaths, title, text) ?? Task.FromResult(false);

    /// <summary>The page could not be captured for sharing; <paramref name="tooLarge"/> when it exceeded the capture size.</summary>
    public void ReportCaptureFailure(Exception? ex, bool tooLarge) =>
        _logger.LogWarning(ex, "Capturing the {Role} report for sharing failed (too large: {TooLarge})", Role, tooLarge);
}
