namespace Velbelor.Charting;

/// <summary>The corner of the plot area that holds the legend.</summary>
public enum LegendPlacement { TopRight, TopLeft, BottomRight, BottomLeft }
