namespace AlmeBex.Core.Audio.Pitch;

/// <summary>One fundamental-frequency estimate per hop.
/// Cross-platform — pure data carrier.</summary>
public readonly record struct F0Frame(
    double TimeSec,
    double Hz,
    double Energy,
    bool Voiced);
