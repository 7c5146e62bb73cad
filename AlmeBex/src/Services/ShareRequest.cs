using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;

namespace AlmeBex.Services;

/// <summary>
/// A request to share, handed to any <see cref="IShareService"/>.
/// </summary>
/// <remarks>
/// This is the seam that keeps the sheet-completion contract honest on every platform:
/// Mac Catalyst resolves the <see cref="FilePaths"/> to <c>NSUrl</c>s itself, so a
/// caller can no longer hand it a share <i>string</i> that happens to be one of
/// AlmeBex’s own caches — which is what made that bare string reach the framework
/// and throw, synchronously. The guard still lives in
/// <see cref="ShareCacheFile.IsOwnCache"/>; it now just runs somewhere away from the
/// caller.
/// </remarks>
public sealed record ShareRequest(string Title, string Text, IReadOnlyList<string>? FilePaths);
