/*
 * Holds screening thresholds: no-speech 0.6, log-probability -1.0, and minimum expected and heard
 * unit counts of 8 and 3.
 */
using AlmeBex.Core.Games;
using AlmeBex.Core.Models;
using AlmeBex.Core.Text;

namespace AlmeBex.Core.Services;

public static class ReadingTranscriptScreen
{
    public const double NoSpeechThreshold = 0.6;
    public const double LogprobThreshold = -1.0;
    public const int NoOverlapMinExpectedUnits = 8;
    public const int NoOverlapMinHeardUnits = 3;
}
