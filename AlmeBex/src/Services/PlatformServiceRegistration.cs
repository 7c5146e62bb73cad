using AlmeBex.Core.Audio;

namespace AlmeBex.Services;

/// <summary>
/// Path is optional and defaults to null, so an outcome can be reported without a file; Message says why a recording failed.
/// </summary>
public sealed record VideoCaptureResult(AlmeBex.Core.Oral.OralVideoCaptureOutcome Outcome, string? Path = null, string? Message = null);

public static class ListenPermissionGateExtensions
{
}
