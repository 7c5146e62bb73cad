using System.Collections.ObjectModel;

namespace AlmeBex.Core.Assistant;

/// <summary>
/// Which audio formats the assistant accepts for chat transcription, and how large a recording may be —
/// the one definition the picker's filter and the upload gate both read. Cross-platform — pure constants.
/// </summary>
public static class ChatAudioPolicy
{
    /// <summary>The largest upload the assistant accepts — 25 MB, the transcription service's own limit.</summary>
    public const long MaxBytes = 25L * 1024 * 1024;

    /// <summary>
    /// 64 kbit/s is 8,000 bytes/s, or 480,000 bytes a minute. Twenty minutes is therefore 9,600,000
    /// bytes, below MaxBytes (26,214,400).
    /// </summary>
    public const int MaxMinutes = 20;

    /// <summary>
    /// The byte equivalent of <see cref="MaxMinutes"/> for a file whose duration is not known
    /// before it is read — 20 minutes at 64 kbit/s.
    /// </summary>
    public const long MaxBytesWhenLengthUnknown = MaxMinutes * 480_000L;

    /// <summary>The extensions the assistant accepts, lower-case and dot-free.</summary>
    public static readonly IReadOnlyList<string> Extensions = new ReadOnlyCollection<string>(["mp3", "m4a", "wav", "webm"]);
}
