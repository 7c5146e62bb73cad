namespace AlmeBex.Core.Audio;

/// <summary>Audio cutting over detected silences.</summary>
public static class AudioCutPlan
{
}
