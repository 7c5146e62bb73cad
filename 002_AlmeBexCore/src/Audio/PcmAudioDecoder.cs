namespace AlmeBex.Core.Audio;

/// <summary>
/// Decodes uploaded recordings into mono 16 kHz <see cref="Pitch.PcmAudio"/> for tone analysis.
/// Cross-platform — no Windows dependency.
/// </summary>
public static class PcmAudioDecoder
{
    private static readonly int[] SampleRateTable;

    private const int MinSamplerCapacity = 512;

    private sealed class AmplitudeSampler
    {
        private float[] _frame;
        private int _filled;
        public int FrameCount { get; private set; }
        /// <summary>
        /// The literal 512 matches MinSamplerCapacity, so smaller requested capacities are raised
        /// to one 512-sample frame.
        /// </summary>
        public AmplitudeSampler(int capacity) => _frame = new float[Math.Max(512, capacity)];
        public void PushPacket(ReadOnlySpan<short> packet)
        {
            foreach (var s in packet)
            {
                _frame[_filled++] = s;
                // A frame counts only once every slot fills. A trailing partial frame is never
                // counted, and the next packets overwrite its slots.
                if (_filled == _frame.Length)
                {
                    FrameCount++;
                    _filled = 0;
                }
            }
        }
    }
}
