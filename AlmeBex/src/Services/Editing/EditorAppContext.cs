using System.Diagnostics;
using CommunityToolkit.Mvvm.Messaging;
using Geminis;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Uno.Extensions.Navigation;
using Velbelor.Telemetry;
using AlmeBex.Core.CloudBackend.Data.Blob;
using AlmeBex.Core.CloudBackend.Enrichment;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Views;

namespace AlmeBex.Services.Editing;

/// <summary>
/// What the book editor's commands reach outside the view model: the window (dialogs, navigation),
/// telemetry, the text model, messages to other views, and the photo and OCR services.
/// </summary>
public sealed class EditorAppContext(IVelbelorTelemetry telemetry, IBlobStorageService blobs, IImageCache imageCache,
    IOcrRouter ocrRouter, ICloudOcrService cloudOcr)
{
    /// <summary>The book quick scans go to; this app files every scan under a book, so there is none.</summary>
    public Guid? CasualBookId => null;

    /// <summary>The family's main textbook, whose details are fixed; this app has none.</summary>
    public Book? PrimaryBook => null;

    /// <summary>Characters read by quick scans, offered for reuse; empty without a quick-scan book.</summary>
    public string CasualText => "";

    public EditorTelemetry Telemetry { get; } = new(telemetry);

    public Gemini Gemini { get; } = new();

    public IBlobStorageService Blobs => blobs;

    public IImageCache ImageCache => imageCache;

    public IOcrRouter OcrRouter => ocrRouter;

    public ICloudOcrService CloudOcr => cloudOcr;

    public XamlRoot? XamlRoot => MainWindow.Instance?.Content?.XamlRoot;

    /// <summary>Navigates the frame that shows the book editor.</summary>
    public INavigator? Navigator => FindEditorFrame(MainWindow.Instance?.Content) is { } frame ? new FrameNavigator(frame) : null;

    /// <summary>Shows an overlay over the editor; the cover chooser is the one it knows.</summary>
    public async Task PushOverlay(object overlay, string? curtainDescription = null)
    {
        if (overlay is not Nav.PageChoose choose) throw new NotSupportedException($"No overlay for {overlay.GetType().Name}.");
        var list = new ListView
        {
            ItemsSource = choose.Pages.Select(p => p.PageLabel).ToList(),
            SelectionMode = ListViewSelectionMode.Single,
            MaxHeight = 400,
        };
        var initial = choose.Pages.ToList().FindIndex(p => p.Id == (choose.InitialPageId ?? choose.FeaturedPageId));
        list.SelectedIndex = initial;
        var dialog = new ContentDialog
        {
            Title = curtainDescription,
            Content = list,
            PrimaryButtonText = "Use as cover",
            CloseButtonText = "Cancel",
            XamlRoot = XamlRoot ?? throw new InvalidOperationException("The editor's window isn't open."),
        };
        if (await dialog.ShowAsync() == ContentDialogResult.Primary && list.SelectedIndex >= 0)
            await choose.OnChosen(choose.Pages[list.SelectedIndex]);
    }

    /// <summary>Sends a message to the views that listen for it.</summary>
    public void BroadcastMessage(object message) => WeakReferenceMessenger.Default.Send(message);

    private static Frame? FindEditorFrame(DependencyObject? node)
    {
        if (node is Frame { Content: CloudBookEditorPage } frame) return frame;
        if (node is null) return null;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
        {
            if (FindEditorFrame(VisualTreeHelper.GetChild(node, i)) is { } found) return found;
        }
        return null;
    }
}

/// <summary>Times a piece of work and records it as a telemetry event.</summary>
public sealed class EditorTelemetry(IVelbelorTelemetry telemetry)
{
    public async Task<T> RunWithSpanAsync<T>(string name, Func<Task<T>> work)
    {
        var watch = Stopwatch.StartNew();
        try
        {
            return await work();
        }
        finally
        {
            telemetry.TrackEvent(name, new Dictionary<string, string> { ["duration_ms"] = watch.ElapsedMilliseconds.ToString() });
        }
    }

    public Task RunWithSpanAsync(string name, Func<Task> work) =>
        RunWithSpanAsync(name, async () =>
        {
            await work();
            return true;
        });
}
