using System.Globalization;
using AlmeBex.Core.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Windows.Globalization;

namespace AlmeBex.Services;

/// <summary>
/// Device-local persisted language choice ("Auto" or a specific supported tag), applied to
/// the process cultures and to the XAML resource language.
/// </summary>
public sealed partial class LocalLanguageService : ILanguageService
{
    private static readonly CultureInfo SystemFormatCulture = Thread.CurrentThread.CurrentCulture.IsNeutralCulture
        ? CultureInfo.InvariantCulture
        : Thread.CurrentThread.CurrentCulture;

    private readonly string _filePath;
    private readonly ILogger<LocalLanguageService> _logger;
    private string? _selectedTag;

    public LocalLanguageService(ILogger<LocalLanguageService>? logger = null)
    {
        _logger = logger ?? NullLogger<LocalLanguageService>.Instance;
        _filePath = Path.Combine(Core.LocalPaths.Config, "language", "language.txt");
    }

    public IReadOnlyList<AppLanguage> Available => AppLanguages.Supported;
    public string? SelectedTag => _selectedTag;
    public bool IsAuto => _selectedTag is null;

    public string EffectiveTag =>
        _selectedTag is not null && AppLanguages.IsSupported(_selectedTag)
            ? _selectedTag!
            : AppLanguages.Resolve(ApplicationLanguages.PrimaryLanguageOverride is { Length: > 0 } ovr
                ? ovr
                : CultureInfo.CurrentUICulture.Name);

    public event EventHandler? LanguageChanged;

    public void ApplyAtStartup()
    {
        // Load persisted language from file. Open with FileShare.ReadWrite to
        // coexist with other running instances.
        try
        {
            if (File.Exists(_filePath))
            {
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    try
                    {
                        using var stream = new FileStream(_filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        using var reader = new StreamReader(stream);
                        _selectedTag = reader.ReadToEnd().Trim();
                        if (string.IsNullOrEmpty(_selectedTag))
                            _selectedTag = null;
                        break;
                    }
                    catch (IOException) when (attempt < 2)
                    {
                        Thread.Sleep(25 * (attempt + 1));
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to load persisted language from {Path}; falling back to Auto.", _filePath);
        }

        Apply(_selectedTag);
    }

    public void SetLanguage(string? tag)
    {
        if (tag is not null && AppLanguages.IsSupported(tag) && tag == _selectedTag)
            return;            // no-op (avoids re-apply on double-tap)
        if (tag is not null && !AppLanguages.IsSupported(tag))
            return;            // defensive — never persist an unsupported tag

        _selectedTag = tag;
        Save(tag);
        Apply(tag);
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Applies <paramref name="tag"/> (null = Auto, follow the OS) to the .NET cultures and to
    /// <see cref="ApplicationLanguages.PrimaryLanguageOverride"/> (empty = unset).
    /// </summary>
    private void Apply(string? tag)
    {
        var cultureName = tag ?? "";                              // Auto -> OS culture
        CultureInfo.CurrentCulture   = string.IsNullOrEmpty(cultureName)
            ? ResolveOsCulture()
            : CultureInfo.GetCultureInfo(tag!);
        CultureInfo.CurrentUICulture = CultureInfo.CurrentCulture;
        CultureInfo.DefaultThreadCurrentCulture   = CultureInfo.CurrentCulture;
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CurrentCulture;

        ApplicationLanguages.PrimaryLanguageOverride = cultureName; // "" = unset (Auto)

#if MACCATALYST
        // The native window strings follow the same selection as XAML resources:
        // an explicit supported tag, otherwise the effective OS language in Auto.
        MacMenuBarService.UpdateNativeMenuStrings(
            !string.IsNullOrEmpty(tag) ? tag! : EffectiveTag);
#endif
    }

    /// <summary>The culture the process started with (its region's formats), for Auto.</summary>
    private static CultureInfo ResolveOsCulture() => SystemFormatCulture;

    private void Save(string? tag)
    {
        try
        {
            var dir = Path.GetDirectoryName(_filePath)!;
            Directory.CreateDirectory(dir);

            string value = tag ?? "";
            bool saved = false;
            for (int attempt = 0; attempt < 3 && !saved; attempt++)
            {
                StreamWriter? writer = null;
                try
                {
                    var stream = new FileStream(_filePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                    writer = new StreamWriter(stream);
                    writer.Write(value);
                    saved = true;
                }
                catch (IOException) when (attempt < 2)
                {
                    Thread.Sleep(25 * (attempt + 1));
                }
                finally
                {
                    writer?.Flush();
                    writer?.Dispose();
                }
            }
            if (!saved)
            {
                _logger.LogDebug("Failed to save language to {Path} after 3 attempts.", _filePath);
                return;
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Unexpected error saving language to {Path}.", _filePath);
        }
    }
}
