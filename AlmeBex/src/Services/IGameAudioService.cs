namespace AlmeBex.Services;

/// <summary>The word games' sound cues.</summary>
public enum GameSound
{
    Correct,
    Incorrect,
    Finished,
}

public interface IGameAudioService
{
    /// <summary>The "Sound" toggle.</summary>
    bool Enabled { set; }

    void Play(GameSound sound);
}
