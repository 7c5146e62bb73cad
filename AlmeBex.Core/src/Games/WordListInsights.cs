/*
 * Holds one tone confidence threshold constant, 0.18, in an otherwise empty static class.
 */
using AlmeBex.Core.Models;
using AlmeBex.Core.Text;

namespace AlmeBex.Core.Games;

public static class WordListInsights
{
    public const double ToneConfidenceThreshold = 0.18;
}
