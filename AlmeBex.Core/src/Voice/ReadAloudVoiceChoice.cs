/*
 * Outcome of picking a read-aloud voice: chosen id, match count and fallback flags.
 */
namespace AlmeBex.Core.Voice;

public readonly record struct ReadAloudVoiceChoice(
    string? ResolvedVoiceId,
    int MatchingVoiceCount,
    bool NoVoiceForLanguage,
    bool OnlyBundledOfflineVoice);
