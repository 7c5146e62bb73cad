using AlmeBex.Core.Audio.Pitch;

namespace AlmeBex.Core.Audio;

/// <summary>A waveform overview of decoded audio.</summary>
public static class PcmAudioWaveform
{
    /// <summary>The peak level of each of <paramref name="buckets"/> equal slices, scaled so the loudest is 1.</summary>
    public static double[] Amplitudes(PcmAudio audio, int buckets)
    {
        var peaks = new double[Math.Max(0, buckets)];
        var samples = audio.Samples;
        if (peaks.Length == 0 || samples.Length == 0)
            return peaks;
        for (var i = 0; i < samples.Length; i++)
        {
            var b = (int)((long)i * peaks.Length / samples.Length);
            peaks[b] = Math.Max(peaks[b], Math.Abs(samples[i]));
        }
        var max = peaks.Max();
        if (max > 0)
            for (var b = 0; b < peaks.Length; b++)
                peaks[b] /= max;
        return peaks;
    }
}
