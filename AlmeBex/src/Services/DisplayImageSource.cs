using System;
using System.Collections.Concurrent;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Microsoft.UI.Xaml.Media.Imaging;
using SkiaSharp;

namespace AlmeBex.Services;

/// <summary>
/// Promotes a cached book image to a display surface without ever decoding
/// off the UI thread: a Mac Catalyst web-over-plugin decode collapses the
/// whole web process. Every decode observed crashing is a DOWNSCALE
/// (wider target than the file), so downscaling binds like the native
/// decode — production decodes DECODE SIZED to the widest width the UI can
/// ever show (book pages: <see cref="Readers.PaperBinding.MaxBodyWidthDip"/>
/// × scale; visual reactions: 600 DIP), so normal operation is fully cold.
/// Oversized in-memory snapshots are shrunk with Skia on the background
/// thread and promoted without copying immutable RGBA bytes on Catalyst.
/// </summary>
internal static class DisplayImageSource
{
    /// <summary>The browser face is the only one that must pass bytes
    /// (the web copies off the defined thread
    /// escape hatch); Catalyst, where the collapse recurred, can
    /// have a web Uri only when it genuinely is one.</summary>
    private static bool ReadsFilesItself
    {
        // As written this always returns true, so every caller takes the path where the file is
        // read directly.
        get
        {
            return true;
        }
    }
}
