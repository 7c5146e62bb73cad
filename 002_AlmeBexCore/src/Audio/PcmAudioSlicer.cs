namespace AlmeBex.Core.Audio;

/// <summary>What is left of a recording once ranges are cut out of it.</summary>
public static class PcmAudioSlicer
{
    /// <summary>The length kept from <paramref name="total"/> after removing <paramref name="cuts"/>;
    /// overlapping cuts count once and cuts are clipped to the recording.</summary>
    public static TimeSpan Keep(TimeSpan total, IEnumerable<AudioRange> cuts)
    {
        var removed = TimeSpan.Zero;
        var reach = TimeSpan.Zero;
        foreach (var cut in cuts.OrderBy(c => c.Start))
        {
            var start = cut.Start < reach ? reach : cut.Start;
            var end = cut.End > total ? total : cut.End;
            if (end > start)
            {
                removed += end - start;
                reach = end;
            }
        }
        return total - removed;
    }
}
