namespace Velbelor.Charting;

/// <summary>What a <see cref="PieSpec"/> writes on its slices.</summary>
public enum PieLabelMode { None, Percent, Values, Both }
