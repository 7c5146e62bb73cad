namespace AlmeBex.Core.Services;

/// <summary>
/// MAUI-neutral diagnostic result for an Android live-model startup or cleanup failure. Exact Android
/// exception text is never copied into this value.
/// </summary>
/// <param name="Kind">Stable recovery class used to localize user-visible copy.</param>
/// <param name="Code">Stable diagnostic code safe for the bounded diagnostic journal.</param>
public sealed record LiveRecognitionFailure(LiveRecognitionErrorKind Kind, string Code);
