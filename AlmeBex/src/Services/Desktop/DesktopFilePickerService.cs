// Stand-in for the file dialogs on the desktop (bare X11 has no portal for them): a dialog "picks"
// the files that AlmeBex:Devices:PickFiles names, those of the kind it asks for; with none of that
// kind it comes back cancelled. A save goes to the documents folder under the name offered.
namespace AlmeBex.Services.Desktop;

public sealed class DesktopFilePickerService(DesktopDevices devices) : IFilePickerService
{
    private static readonly string[] Images = [".png", ".jpg", ".jpeg", ".heic", ".webp", ".bmp"];
    private static readonly string[] Videos = [".mp4", ".mov", ".m4v", ".webm"];

    public Task<string?> PickFileAsync(string[] extensions) => Task.FromResult(Pick(extensions).FirstOrDefault());

    public Task<string[]?> PickFilesAsync(string[] extensions) => Task.FromResult<string[]?>(Pick(extensions));

    public Task<string?> SaveFileAsync(string defaultName, string[] extensions) =>
        Task.FromResult<string?>(Path.Combine(PageExporter.Folder, defaultName));

    public Task<string[]> PickPdfsAsync() => Task.FromResult(Pick([".pdf"]));

    public Task<IReadOnlyList<string>?> PickImagesAsync(CancellationToken ct = default) => Task.FromResult<IReadOnlyList<string>?>(Pick(Images));

    public Task<string?> PickVideoAsync() => Task.FromResult(Pick(Videos).FirstOrDefault());

    private string[] Pick(string[] extensions) =>
        devices.PickFiles.Where(f => File.Exists(f) && extensions.Any(e =>
            string.Equals(Path.GetExtension(f).TrimStart('.'), e.TrimStart('.'), StringComparison.OrdinalIgnoreCase))).ToArray();
}
