/*
 * Takes a photo through the capture service, shows it and, for batch reading, the text read from
 * it, then returns both to the page that opened it. The Use button stays disabled until a photo
 * has been read, so a result always carries the bytes.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Uno.Extensions.Navigation;
using AlmeBex.Helpers;
using AlmeBex.Services;

namespace AlmeBex.Views;

/// <summary>The page scanner: takes a photo with the camera, shows it with the text read from it, and goes back with them.</summary>
public sealed partial class PageScanPage : Page
{
    private byte[] _photo = [];
    private string? _text;

    public PageScanPage()
    {
        this.InitializeComponent();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // A cancelled capture or a path with no file stops here with a status message.
        if (await App.Services.GetRequiredService<IImageCaptureService>().CaptureAsync() is not { } path || !File.Exists(path))
        {
            StatusText.Text = "No photo was taken.";
            return;
        }
        _photo = await File.ReadAllBytesAsync(path);
        PhotoImage.Source = new BitmapImage(new Uri(path));
        // Text is read only when the parameter asks for batch reading; otherwise _text stays null.
        if (e.Parameter is Nav.PageScan { IsBatchOcr: true })
            OcrTextBlock.Text = _text = await OcrDialogHelper.ReadPageAsync(App.Services.GetRequiredService<IOcrRouter>(), _photo);
        UseButton.IsEnabled = true;
    }

    /// <summary>
    /// Returns the photo, the text, no points and true as one tuple.
    /// </summary>
    private void OnUseClick(object sender, RoutedEventArgs e) =>
        _ = this.Navigator()?.NavigateBackWithResultAsync(this, data: (_photo, _text, (Windows.Foundation.Point[]?)null, true));

    private void OnCancelClick(object sender, RoutedEventArgs e) => _ = this.Navigator()?.NavigateBackWithResultAsync(this);
}
