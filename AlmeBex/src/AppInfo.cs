using System.Reflection;
using System.Runtime.CompilerServices;

namespace AlmeBex;

/// <summary>
/// Single source of truth for the app's displayed version, resolved from the
/// assembly <see cref="AssemblyInformationalVersionAttribute"/>. The build date is read from
/// the <see cref="AssemblyMetadataAttribute"/> "BuildDate".
/// </summary>
public static class AppInfo
{
    /// <summary>
    /// The version fields are all set once in the static constructor and never change afterwards.
    /// </summary>
    private static readonly string _informationalVersion;
    private static readonly string _version;
    private static readonly DateTime _buildDate;
    private static readonly string _versionLine;
    private static readonly bool _isMicrosoftStoreBuild;
    private static readonly bool _isMacAppStoreBuild;

    [MethodImpl(MethodImplOptions.NoInlining)]
    static AppInfo()
    {
        var informationalAttribute = typeof(AppInfo).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>();
        // Falls back to "1.0.0" when the assembly has no informational version attribute.
        _informationalVersion = informationalAttribute?.InformationalVersion ?? "1.0.0";

        // Strip BuildMetadata (the "+BuildDate" suffix) for display.
        var separator = _informationalVersion.IndexOf('+');
        // For example, "1.4.0+abc" becomes "1.4.0", and a value without "+" is kept whole.
        _version = separator >= 0 ? _informationalVersion[..separator] : _informationalVersion;

        var buildDate = typeof(AppInfo).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "BuildDate")?.Value;
        // A missing or unparseable "BuildDate" leaves default, which marks the date as unknown.
        // RoundtripKind keeps the kind given in the text, such as UTC for a trailing "Z".
        _buildDate = DateTime.TryParse(
            buildDate, null,
            System.Globalization.DateTimeStyles.RoundtripKind,
            out var parsed) ? parsed : default;

        // With no known build date, the line is just the version, e.g. "1.4.0".
        _versionLine = _buildDate == default
            ? _version
            : $"{_version} ({_buildDate:yyyy-MM-dd HH:mm} UTC)";

        string? distributionChannel = null;
        var hasDistributionChannel = false;
        var microsoftStoreFlag = false;
        var macAppStoreFlag = false;
        foreach (var attr in typeof(AppInfo).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
        {
            // Only the first channel entry counts. A later duplicate matches none of the other
            // branches, so it is ignored.
            if (!hasDistributionChannel
                && string.Equals(attr.Key, "AlmeBexDistributionChannel", StringComparison.Ordinal))
            {
                distributionChannel = attr.Value;
                hasDistributionChannel = true;
            }
            else if (string.Equals(attr.Key, "AlmeBexMicrosoftStore", StringComparison.Ordinal)
                && string.Equals(attr.Value, "true", StringComparison.OrdinalIgnoreCase))
            {
                microsoftStoreFlag = true;
            }
            else if (string.Equals(attr.Key, "AlmeBexMacAppStore", StringComparison.Ordinal)
                && (string.Equals(attr.Value, "true", StringComparison.OrdinalIgnoreCase)
                    // Back-compat: older builds set key="AlmeBexMacAppStore" value="MacAppStore".
                    || string.Equals(attr.Value, "MacAppStore", StringComparison.OrdinalIgnoreCase)))
            {
                macAppStoreFlag = true;
            }
        }

        // The channel and the store flags are checked independently. Conflicting metadata can
        // therefore mark a build as both Microsoft Store and Mac App Store.
        _isMicrosoftStoreBuild =
            string.Equals(distributionChannel, "MicrosoftStore", StringComparison.OrdinalIgnoreCase)
            || microsoftStoreFlag;
        _isMacAppStoreBuild =
            string.Equals(distributionChannel, "MacAppStore", StringComparison.OrdinalIgnoreCase)
            || macAppStoreFlag;
    }

    /// <summary>App version without the build metadata suffix.</summary>
    public static string Version
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => _version;
    }

    /// <summary>Full informational version, including any "+" suffix.</summary>
    public static string InformationalVersion
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => _informationalVersion;
    }

    /// <summary>Build date (UTC) from the assembly metadata, or default when unavailable.</summary>
    public static DateTime BuildDate
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => _buildDate;
    }

    /// <summary>Display string for UI: the version, followed by the build date when known.</summary>
    public static string VersionLine
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => _versionLine;
    }

    /// <summary>
    /// True when the assembly metadata marks a Microsoft Store build.
    /// </summary>
    public static bool IsMicrosoftStoreBuild
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => _isMicrosoftStoreBuild;
    }

    /// <summary>
    /// True when the assembly metadata sets <c>AlmeBexMacAppStore=true</c> or
    /// <c>AlmeBexDistributionChannel=MacAppStore</c>.
    /// </summary>
    public static bool IsMacAppStoreBuild
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => _isMacAppStoreBuild;
    }
}
