/*
 * Two settings stores share one pattern: each builds a path to its own JSON file under
 * Core.LocalPaths.Config, keeps an optional auth service and logger, and calls Load at the end of
 * its constructor.
 */
using AlmeBex.Core.CloudBackend.Auth;

namespace AlmeBex.Services;

public sealed partial class LocalAskJasSettings : IAskJasSettings
{
    private const string DefaultKey = "default";
    private const double DefaultRate = 1.0;
    private const bool DefaultUseCloudVoice = true;
    private readonly string _filePath;
    private readonly IAuthService? _auth;
    private readonly Microsoft.Extensions.Logging.ILogger<LocalAskJasSettings>? _logger;
    /// <summary>
    /// These per-key maps compare keys with OrdinalIgnoreCase, so keys that differ only in letter
    /// case share one entry.
    /// </summary>
    private readonly Dictionary<string, double> _byUser;
    private readonly Dictionary<string, bool> _cloudVoiceByUser;
    private readonly Dictionary<string, string> _lastConversationByUser;
    private readonly Dictionary<string, string> _lastConversationModeByUser;

    public LocalAskJasSettings(
        IAuthService? auth = null,
        Microsoft.Extensions.Logging.ILogger<LocalAskJasSettings>? logger = null)
    {
        _auth = auth;
        _logger = logger;
        _filePath = Path.Combine(Core.LocalPaths.Config, "ask-jas.json");
        _byUser = new(StringComparer.OrdinalIgnoreCase);
        _cloudVoiceByUser = new(StringComparer.OrdinalIgnoreCase);
        _lastConversationByUser = new(StringComparer.OrdinalIgnoreCase);
        _lastConversationModeByUser = new(StringComparer.OrdinalIgnoreCase);
        // Load runs last so that the path and all four dictionaries already exist when it is
        // called.
        Load();
    }
}

public sealed partial class LocalEditorLastBookSettings : IEditorLastBookSettings
{
    private const string DefaultKey = "default";
    private readonly string _filePath;
    private readonly IAuthService? _auth;
    private readonly Microsoft.Extensions.Logging.ILogger<LocalEditorLastBookSettings>? _logger;

    public LocalEditorLastBookSettings(
        IAuthService? auth = null,
        Microsoft.Extensions.Logging.ILogger<LocalEditorLastBookSettings>? logger = null)
    {
        _auth = auth;
        _logger = logger;
        _filePath = Path.Combine(Core.LocalPaths.Config, "editor-last-book.json");
        // Load is called after the path is set; this class has no dictionaries of its own to
        // create first.
        Load();
    }
}
