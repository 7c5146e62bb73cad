using System.Runtime.CompilerServices;

namespace AlmeBex.Core.Services;

/// <summary>
/// Turns text into normalized CJK / LATIN tokens — never whitespace or bare punctuation. Stateless and
/// side-effect-free: the same function serves the captured OCR reference (the sole book source of truth)
/// and the transcript, so both are normalized identically. Pure; iOS AVSpeech output is handled upstream by
/// <see cref="Utils.TranscriptJoin"/>.
/// </summary>
public static class TextTokenizer
{
}
