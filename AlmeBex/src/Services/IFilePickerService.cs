namespace AlmeBex.Services;

/// <summary>
/// Platform file open/save dialogs. Picked files come back as local paths; null means the
/// dialog failed, an empty result that it was cancelled.
/// </summary>
public interface IFilePickerService
{
    Task<string?> PickFileAsync(string[] extensions);

    Task<string[]?> PickFilesAsync(string[] extensions);

    /// <summary>Asks where to save a file named <paramref name="defaultName"/>; null when cancelled.</summary>
    Task<string?> SaveFileAsync(string defaultName, string[] extensions);

    Task<string[]> PickPdfsAsync();

    Task<IReadOnlyList<string>?> PickImagesAsync(CancellationToken ct = default);

    Task<string?> PickVideoAsync();
}

/// <summary>A picker for platforms without file dialogs: every pick comes back cancelled.</summary>
public sealed class NoOpFilePickerService : IFilePickerService
{
    public static NoOpFilePickerService Instance { get; } = new();

    public Task<string?> PickFileAsync(string[] extensions) => Task.FromResult<string?>(null);

    public Task<string[]?> PickFilesAsync(string[] extensions) => Task.FromResult<string[]?>([]);

    public Task<string?> SaveFileAsync(string defaultName, string[] extensions) => Task.FromResult<string?>(null);

    public Task<string[]> PickPdfsAsync() => Task.FromResult(Array.Empty<string>());

    public Task<IReadOnlyList<string>?> PickImagesAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<string>?>([]);

    public Task<string?> PickVideoAsync() => Task.FromResult<string?>(null);
}
