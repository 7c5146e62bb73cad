namespace AlmeBex.Core.Ui;

/// <summary>
/// The type-scale multiplier a host should apply at startup, together with the facts about why
/// it chose that value: whether it came from a saved marker, whether the marker was unrecognised,
/// and whether its value had to be clamped.
/// </summary>
public readonly record struct TypeScaleResolution(
    double Multiplier,
    bool FromMarker,
    bool MarkerUnrecognised,
    bool MarkerClamped);
