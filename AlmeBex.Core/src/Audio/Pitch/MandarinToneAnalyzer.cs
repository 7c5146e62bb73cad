using System.Diagnostics.CodeAnalysis;

namespace AlmeBex.Core.Audio.Pitch;

/// <summary>Tone analyzer over <see cref="PcmAudio"/>, producing per-syllable tone results.
/// Cross-platform — pure managed code.</summary>
public sealed class MandarinToneAnalyzer
{
    /// <summary>
    /// Lags and frame sizes come from the estimator's sample rate, so they match only audio at that
    /// rate.
    /// </summary>
    private readonly F0Estimator _f0;

    /// <param name="estimator">Defaults to a 16 kHz <see cref="F0Estimator"/>: voice 70–500 Hz,
    /// 40 ms frame, 10 ms hop.</param>
    public MandarinToneAnalyzer(F0Estimator estimator = null) => _f0 = estimator ?? new F0Estimator(16000);
}
