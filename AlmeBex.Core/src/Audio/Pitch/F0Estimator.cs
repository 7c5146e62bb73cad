using System.Diagnostics.CodeAnalysis;

namespace AlmeBex.Core.Audio.Pitch;

/// <summary>
/// Fundamental-frequency (F0) estimator in pure managed code.
/// Cross-platform — no native dependency.
/// Input is mono <see cref="PcmAudio"/>; output is one <see cref="F0Frame"/> per hop.
/// </summary>
public sealed class F0Estimator
{
    private readonly int _minLag;
    private readonly int _maxLag;
    private readonly int _frameLen;
    private readonly int _hopLen;

    private readonly int _sampleRate;

    private const double VoicingThreshold = 0.4;

    public F0Estimator(int sampleRate, double minHz = 70, double maxHz = 500, double frameMs = 40, double hopMs = 10)
    {
        _sampleRate = sampleRate;
        // At 16 kHz, 500 Hz gives a lag of 32 and 70 Hz rounds up to a lag of 229, so the range is
        // 32–229.
        _minLag = (int)(sampleRate / maxHz);
        _maxLag = (int)Math.Ceiling(sampleRate / minHz);
        // At 16 kHz, 40 ms is a 640-sample frame and 10 ms is a 160-sample hop.
        _frameLen = (int)(sampleRate * frameMs / 1000);
        // The hop is at least 1 sample, so very low rates still advance.
        _hopLen = Math.Max(1, (int)(sampleRate * hopMs / 1000));
    }

    /// <summary>
    /// One frame per hop: the lag with the highest normalised autocorrelation in the voice range gives the pitch;
    /// a frame whose best correlation stays under the voicing threshold is unvoiced (Hz 0).
    /// </summary>
    public IReadOnlyList<F0Frame> Estimate(PcmAudio audio)
    {
        var x = audio.Samples;
        var frames = new List<F0Frame>();
        for (var start = 0; start + _frameLen + _maxLag <= x.Length; start += _hopLen)
        {
            double energy = 0;
            for (var i = start; i < start + _frameLen; i++)
                energy += x[i] * x[i];
            energy /= _frameLen;
            double best = 0;
            var bestLag = 0;
            for (var lag = _minLag; lag <= _maxLag; lag++)
            {
                double r = 0, e1 = 0, e2 = 0;
                for (var i = start; i < start + _frameLen; i++)
                {
                    r += x[i] * x[i + lag];
                    e1 += x[i] * x[i];
                    e2 += x[i + lag] * x[i + lag];
                }
                var c = e1 > 0 && e2 > 0 ? r / Math.Sqrt(e1 * e2) : 0;
                if (c > best)
                {
                    best = c;
                    bestLag = lag;
                }
            }
            var voiced = best >= VoicingThreshold && bestLag > 0;
            frames.Add(new F0Frame((double)start / _sampleRate, voiced ? (double)_sampleRate / bestLag : 0, energy, voiced));
        }
        return frames;
    }
}
