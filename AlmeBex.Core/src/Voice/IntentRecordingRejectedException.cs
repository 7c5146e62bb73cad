namespace AlmeBex.Core.Voice;

/// <summary>A spoken turn was asked for while recording isn't permitted, so no session was opened.</summary>
public sealed class IntentRecordingRejectedException(string message) : Exception(message);
