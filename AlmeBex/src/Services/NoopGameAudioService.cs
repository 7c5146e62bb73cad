namespace AlmeBex.Services;

/// <summary>
/// A no-op <see cref="IGameAudioService"/>: plays none of the game's audio cues
/// (see <see cref="AlmeBex.Core.Services.GameAudioCues"/>) but still tracks
/// <see cref="Enabled"/>, so the "Sound" toggle stays wired.
/// </summary>
public sealed class NoopGameAudioService : IGameAudioService
{
    private bool _enabled;

    /// <inheritdoc />
    public bool Enabled
    {
        // Only stores the toggle; Play ignores it, so no setting ever produces sound.
        set => _enabled = value;
    }

    /// <inheritdoc />
    public void Play(GameSound sound)
    {
    }
}
