using AlmeBex.Core.Audio;

namespace AlmeBex.Services;

/// <summary>
/// Path is optional and defaults to null, so an outcome can be reported without a file.
/// </summary>
public sealed record VideoCaptureResult(AlmeBex.Core.Oral.OralVideoCaptureOutcome Outcome, string? Path = null);

public static class ListenPermissionGateExtensions
{
}
