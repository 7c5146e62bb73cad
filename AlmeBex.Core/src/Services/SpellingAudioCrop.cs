/*
 * Holds a 300 ms default buffer and a millisecond range whose end may be null.
 */
using AlmeBex.Core.Models;

namespace AlmeBex.Core.Services;

public static class SpellingAudioCrop
{
    public const int DefaultBufferMs = 300;
    public readonly record struct Range(int StartMs, int? EndMs);
}
