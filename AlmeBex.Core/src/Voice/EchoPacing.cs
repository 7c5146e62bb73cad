using System;

namespace AlmeBex.Core.Voice;

/// <summary>Pace-to-audio teleprompter gaps.</summary>
public static class EchoPacing
{
    // Gap bounds in seconds (0..10 s).
    public const double MinGapSeconds = 0.0;
    public const double MaxGapSeconds = 10.0;
    public static readonly TimeSpan MinAllowance = TimeSpan.Zero;
    /// <summary>
    /// Built from MaxGapSeconds, so the seconds bound and the TimeSpan bound always match. Change
    /// only MaxGapSeconds.
    /// </summary>
    public static readonly TimeSpan MaxAllowance = TimeSpan.FromSeconds(MaxGapSeconds);
}

/// <summary>
/// One echo chip: whether its text is speakable and whether the chip ends
/// the line.
/// </summary>
public readonly record struct EchoChip(bool IsSpeakable, bool EndsLine);

/// <summary>Start and end of one speakable range in the rendered text.</summary>
public readonly record struct EchoSegment(int Start, int End);
