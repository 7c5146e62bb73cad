namespace AlmeBex.Services;

/// <summary>The platform share sheet.</summary>
public interface IShareService
{
    bool IsSupported { get; }

    /// <summary>Shares the files with a title and a line of text; false when nothing was shared.</summary>
    Task<bool> ShareFilesAsync(IReadOnlyList<string> filePaths, string title, string text);
}

/// <summary>For platforms without a share sheet: nothing is shared.</summary>
public sealed class NoOpShareService : IShareService
{
    public bool IsSupported => false;

    public Task<bool> ShareFilesAsync(IReadOnlyList<string> filePaths, string title, string text) => Task.FromResult(false);
}
