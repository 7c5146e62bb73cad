namespace AlmeBex.Core.Update;

/// <summary>
/// The release channels each artefact ships on, and the update-feed base their manifests are
/// fetched from. Each platform has a production channel and a separate test channel.
/// </summary>
public static class UpdateChannels
{
    /// <summary>The update-feed base.</summary>
    public const string FeedBaseUrl = "https://downloads.velbelor.example/almebex";

    /// <summary>The production macOS channel.</summary>
    public const string MacProd = "macos";

    /// <summary>The test macOS channel.</summary>
    public const string MacTest = "macos-test";

    /// <summary>The production Windows channel.</summary>
    public const string WindowsProd = "windows";

    /// <summary>The test Windows channel.</summary>
    public const string WindowsTest = "windows-test";

    /// <summary>The name of the channel marker file.</summary>
    public const string MarkerFileName = "update-channel";

    /// <summary>
    /// U+FEFF is the Unicode byte order mark, which a UTF-8 text file may carry as its first
    /// character.
    /// </summary>
    private const char BOM = '\uFEFF';

    /// <summary>The full production manifest URL a macOS prod build fetches.</summary>
    public static string MacProdManifestUrl
    {
        // Built from the feed base and the channel name, so it ends in /macos/update.json;
        // renaming MacProd changes the URL every prod macOS build fetches.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get => $"{FeedBaseUrl}/{MacProd}/update.json";
    }

    /// <summary>The full production manifest URL a Windows prod build fetches.</summary>
    public static string WindowsProdManifestUrl
    {
        // Same shape as the macOS URL, ending in /windows/update.json.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get => $"{FeedBaseUrl}/{WindowsProd}/update.json";
    }
}

/// <summary>
/// The resolved update channel for one macOS build: the channel, the manifest URL it is fetched
/// from, and whether a marker decided it.
/// </summary>
public readonly record struct MacUpdateChannel(
    string Channel,
    string ManifestUrl,
    bool FromMarker,
    bool MarkerUnrecognised);

/// <summary>
/// The resolved update decision for one Windows build, plus the manifest URL it applies to.
/// </summary>
public readonly record struct WindowsUpdateChannel(
    WindowsUpdateDecision Decision,
    string ManifestUrl)
{
    /// <summary>True only when the service will update itself.</summary>
    public bool SelfUpdateAllowed
    {
        // SelfUpdateAllowed and StoreManaged test for different decisions, so at most one is true,
        // and any other decision leaves both false.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get => Decision == WindowsUpdateDecision.Allowed;
    }

    /// <summary>True only when updates are left to the store.</summary>
    public bool StoreManaged
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get => Decision == WindowsUpdateDecision.SuppressedByStore;
    }
}

/// <summary>
/// The verdict of the signature check on a staged update package: whether it is trusted, and why.
/// </summary>
public readonly record struct PkgSignatureVerdict(
    bool Trusted,
    string Reason);
