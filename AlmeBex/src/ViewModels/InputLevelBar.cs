namespace AlmeBex.ViewModels;

/// <summary>The realtime input-level meter: <see cref="Level"/> is the recorder's input level on its decibel scale, so the
/// meter follows the learner's voice. Live only, never persisted.</summary>
public sealed record InputLevelBar(double Level);
