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

    /// <summary>The samples of <paramref name="audio"/> left once <paramref name="cuts"/> are removed.</summary>
    public static Pitch.PcmAudio Cut(Pitch.PcmAudio audio, IEnumerable<AudioRange> cuts)
    {
        var kept = new bool[audio.Samples.Length];
        Array.Fill(kept, true);
        foreach (var cut in cuts)
        {
            var from = Math.Clamp((int)(cut.Start.TotalSeconds * audio.SampleRate), 0, kept.Length);
            var to = Math.Clamp((int)(cut.End.TotalSeconds * audio.SampleRate), from, kept.Length);
            Array.Fill(kept, false, from, to - from);
        }
        return new Pitch.PcmAudio { SampleRate = audio.SampleRate, Samples = audio.Samples.Where((_, i) => kept[i]).ToArray() };
    }
}
