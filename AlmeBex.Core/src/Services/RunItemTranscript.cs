using AlmeBex.Core.Models;

namespace AlmeBex.Core.Services;

/// <summary>
/// One transcribed run item's text, plus whether it needs the independent fallback OCR pass — decided PER
/// ITEM. Partitioned, this holds the item's native-021 text NEUTRAL; the fallback union happens once,
/// at the book-assembly boundary. Never condense to whole-book "degraded" — only the items lacking text run
/// it, and its text is unioned into that item's transcript afterward.
/// </summary>
public readonly record struct RunItemTranscript(string Text, bool NeedsFallback);
