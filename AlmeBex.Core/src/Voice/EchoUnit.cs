namespace AlmeBex.Core.Voice;

/// <summary>The grain echo reading repeats at.</summary>
public enum EchoUnit
{
    Word,
    Phrase,
    Sentence,
}
