/*
 * Page that resets image capture and marks the first-run tracker seen on each arrival, then offers
 * a capture or a return to the previous page.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using AlmeBex.Services;

namespace AlmeBex.Views;

/// <summary>
/// First-run examples sheet. Later closes (nothing added).
/// </summary>
public sealed partial class FirstRunPage : Page
{
    private readonly FirstRunFastPathTracker _firstRun;
    private readonly IImageCaptureService _imageCapture;
    private readonly ILogger<FirstRunPage> _logger;

    public FirstRunPage()
    {
        InitializeComponent();
        // GetRequiredService throws if a service is unregistered, so construction fails rather
        // than leaving null fields.
        _firstRun = App.Services.GetRequiredService<FirstRunFastPathTracker>();
        _imageCapture = App.Services.GetRequiredService<IImageCaptureService>();
        _logger = App.Services.GetRequiredService<ILogger<FirstRunPage>>();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        try
        {
            // If Reset throws, MarkSeen and focus are skipped; failures are only logged at debug
            // level.
            _imageCapture.Reset();
            _firstRun.MarkSeen();
            Focus(FocusState.Programmatic);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "First-run mark seen failed");
        }
    }

    private void OnPhotograph(object sender, RoutedEventArgs e)
    {
        try
        {
            // The returned task is discarded, so only exceptions thrown synchronously reach this
            // catch.
            _ = _imageCapture.CaptureAsync();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Photograph announce failed");
        }
    }

    private void OnLater(object sender, RoutedEventArgs e)
    {
        // Same as the system back button.
        Frame.GoBack();
    }
}
