/*
 * Pairs platform voice information with an integer number in one immutable record.
 */
namespace AlmeBex.Core.Voice;

public sealed record NumberedPlatformVoice(PlatformVoiceInfo Info, int Number);
