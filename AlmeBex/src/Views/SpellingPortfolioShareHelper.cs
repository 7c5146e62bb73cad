/*
 * Renders the given element to PNG bytes and passes them to the share service under a branded file
 * name, with the same text as title and message; any failure in rendering or sharing is logged as
 * a warning and not rethrown.
 */
using Microsoft.UI.Xaml;
using AlmeBex.Services;

namespace AlmeBex.Views;

/// <summary>Shares the spelling portfolio as a picture of the page.</summary>
internal static class SpellingPortfolioShareHelper
{
    public static async Task CaptureAndShareAsync(FrameworkElement root)
    {
        try
        {
            var image = await VisualRaster.RenderAsync(root);
            await ShareExportService.ShareBytesAsync(image.Bytes,
                ShareExportService.BuildSafeFileName(ShareExportService.AlmeBexBrand, "spelling-portfolio", "png"),
                "AlmeBex spelling portfolio", "AlmeBex spelling portfolio");
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Spelling portfolio share failed.");
        }
    }
}
