namespace AlmeBex.Core.Audio.Pitch;

/// <summary>The four Mandarin tones and the neutral tone.</summary>
public enum MandarinTone
{
    Neutral,
    First,
    Second,
    Third,
    Fourth,
}
