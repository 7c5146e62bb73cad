namespace AlmeBex.Core.CloudBackend.Auth;

/// <summary>
/// A running build's version, from the build that produced it - the seam that
/// keeps build-identity capture portable across platforms.
/// </summary>
/// <remarks>
/// A shared project must not declare a cross-platform reference directly.
/// Standalone desktop and mobile Zen Readers type this signature onto the registration
/// seam they already expose: desktop apps get it from <c>ZenApp.InformationalVersion</c>,
/// and mobile from the storage backend.
/// <para>
/// <c>InformationalVersion</c> is the build's informational-version - the same
/// string <c>--version</c> and the updater prints - including any pre-release
/// or commit-hash suffix. It doubles as the value the AI relay's capability gate
/// reads: the gate's major.minor threshold comparison is version-scheme
/// mechanics and stays where it always was.
/// </para>
/// </remarks>
public interface IAppVersionProvider
{
    /// <summary>
    /// Returned verbatim, including any pre-release or commit-hash suffix. A consumer comparing
    /// major.minor must separate the numeric part from that suffix before parsing it.
    /// </summary>
    string InformationalVersion { get; }
}
