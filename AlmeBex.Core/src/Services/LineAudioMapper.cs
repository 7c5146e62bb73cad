/*
 * Defines immutable records for a time range and for a unit group tied to an audio segment.
 */
using AlmeBex.Core.Models;

namespace AlmeBex.Core.Services;

public static class LineAudioMapper
{
    public readonly record struct LineRange(TimeSpan Start, TimeSpan End);

    public readonly record struct UnitGroup(
        int FirstUnit, int LastUnit, int SegmentIndex, TimeSpan Start, TimeSpan End)
    {
        /// <summary>
        /// Any negative segment index, such as -1, means the group has no audio.
        /// </summary>
        public bool HasAudio => SegmentIndex >= 0;
    }
}
