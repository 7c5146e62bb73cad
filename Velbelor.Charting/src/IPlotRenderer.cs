namespace Velbelor.Charting;

/// <summary>Renders plots and pies to bitmaps.</summary>
public interface IPlotRenderer
{
    RgbaBitmap Render(PlotSpec spec, PlotRenderOptions? options = null);

    RgbaBitmap Render(PieSpec spec, PlotRenderOptions? options = null);
}
