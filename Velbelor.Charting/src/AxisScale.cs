namespace Velbelor.Charting;

/// <summary>How axis values are spaced: evenly, or by powers of ten.</summary>
public enum AxisScale { Linear, Log }
