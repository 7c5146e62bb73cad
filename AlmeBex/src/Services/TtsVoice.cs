/*
 * Describes one speech voice by Id, DisplayName and Language; the extra init properties default to
 * empty strings, Unspecified gender and not bundled offline.
 */
using Uno.Extensions.Equality;

namespace AlmeBex.Services;

public sealed partial record TtsVoice(string Id, string DisplayName, string Language) : IKeyEquatable<TtsVoice>
{
    public string ShortName { get; init; } = "";
    public string Detail { get; init; } = "";
    public TtsVoiceGender Gender { get; init; } = TtsVoiceGender.Unspecified;
    public string Region { get; init; } = "";
    public bool IsBundledOffline { get; init; }
}

public enum TtsVoiceGender
{
    Unspecified,
    Female,
    Male,
}
