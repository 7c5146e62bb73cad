/*
 * Shows one image zoomed so that a window, given as fractions of the image's size, fills the
 * control, centred, with everything outside it clipped away. Changes to the source, the window or
 * the control's size, and the image finishing its load, all lead to ApplyFraming. ApplyFraming
 * sets the transform's scale and offset, and then the clip from them.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using AlmeBex.Core.Imaging;
using Windows.Foundation;

namespace AlmeBex.Controls;

public sealed partial class WindowedImage : UserControl
{
    public static readonly DependencyProperty SourceProperty = DependencyProperty.Register(
        nameof(Source), typeof(object), typeof(WindowedImage), new PropertyMetadata(null, OnSourceChanged));

    /// <summary>
    /// X, Y, Width and Height are fractions of the image size. Null frames the whole image as (0,
    /// 0, 1, 1).
    /// </summary>
    public static readonly DependencyProperty WindowProperty = DependencyProperty.Register(
        nameof(Window), typeof(CropRect), typeof(WindowedImage), new PropertyMetadata(null, OnWindowChanged));

    public WindowedImage()
    {
        InitializeComponent();
    }

    public object? Source { get => GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
    public CropRect? Window { get => (CropRect?)GetValue(WindowProperty); set => SetValue(WindowProperty, value); }

    private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var self = (WindowedImage)d;
        self.Img.Source = e.NewValue as ImageSource;
        self.ApplyFraming();
    }

    private static void OnWindowChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((WindowedImage)d).ApplyFraming();

    private void OnImageOpened(object sender, RoutedEventArgs e)
    {
        // Uses the loaded element's size, else Img's laid-out size, else the bitmap's pixel size,
        // and 1 where none is known, so that ApplyFraming never divides by zero.
        _naturalSize = e.OriginalSource is FrameworkElement fe && fe.ActualSize.X > 0
            ? new Size(fe.ActualSize.X, fe.ActualSize.Y)
            : new Size(Img.ActualWidth > 0
                ? Img.ActualWidth
                : Img.Source is BitmapImage bi && bi.PixelWidth > 0
                    ? bi.PixelWidth
                    : 1,
                Img.ActualHeight > 0
                    ? Img.ActualHeight
                    : Img.Source is BitmapImage bh && bh.PixelHeight > 0
                        ? bh.PixelHeight
                        : 1);
        ApplyFraming();
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e) => ApplyFraming();

    private Size _naturalSize = new(1, 1);

    internal Size SourcePixelSize =>
        _naturalSize.Width > 0 && _naturalSize.Height > 0
            ? _naturalSize
            : new Size(Img.ActualWidth > 0 ? Img.ActualWidth : 1, Img.ActualHeight > 0 ? Img.ActualHeight : 1);

    private void ApplyFraming()
    {
        var W = ActualWidth;
        var H = ActualHeight;
        var img = SourcePixelSize; // OriginalWidth/Height not exposed
        // Until the control and image both have a size, this clips to an empty rectangle, so
        // nothing shows.
        if (W <= 0 || H <= 0 || img.Width <= 0 || img.Height <= 0) { Clip(new CropRect(0, 0, 0, 0)); return; }
        var r = Window ?? new CropRect(0, 0, 1, 1);
        // The scale is the largest that fits the window on both axes. Control 200x100, image
        // 1000x500, window (0.5, 0, 0.5, 1): min(200/500, 100/500) = 0.2. TranslateX = 100 -
        // 750*0.2 = -50, and the clip spans x 50 to 150.
        var scale = Math.Min(W / (r.Width * img.Width), H / (r.Height * img.Height));
        Xform.ScaleX = scale;
        Xform.ScaleY = scale;
        Xform.TranslateX = W / 2 - ((r.X + r.Width / 2) * img.Width) * scale;
        Xform.TranslateY = H / 2 - ((r.Y + r.Height / 2) * img.Height) * scale;
        Clip(r);
    }

    private void Clip(CropRect rect)
    {
        var img = SourcePixelSize;
        // Reads the transform's current scale and offset, so it must run after they are set. It
        // maps the window into control coordinates.
        Root.Clip = new RectangleGeometry
        {
            Rect = new Windows.Foundation.Rect(
                Xform.TranslateX + rect.X * img.Width * Xform.ScaleX,
                Xform.TranslateY + rect.Y * img.Height * Xform.ScaleY,
                rect.Width * img.Width * Xform.ScaleX,
                rect.Height * img.Height * Xform.ScaleY),
        };
    }
}
