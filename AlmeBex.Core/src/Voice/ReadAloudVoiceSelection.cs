namespace AlmeBex.Core.Voice;

/// <summary>
/// The product rules for the spoken voice picker.
/// </summary>
public static class ReadAloudVoiceSelection
{
}
