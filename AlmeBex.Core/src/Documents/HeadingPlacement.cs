namespace AlmeBex.Core.Documents;

/// <summary>
/// A heading inside a captured element: its text and where it sits, in units from the
/// element's top, so a band cut can keep it with what follows.
/// </summary>
public readonly record struct HeadingPlacement(string Text, double OffsetYUnits, double HeightUnits);
