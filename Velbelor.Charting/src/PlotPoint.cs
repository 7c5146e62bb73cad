/*
 * Holds a data point as a pair of double coordinates.
 */
namespace Velbelor.Charting;
public readonly record struct PlotPoint(
    double X,
    double Y);
