using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.Documents.AcroForms;
using AlmeBex.Core.Documents.Fonts;
using AlmeBex.Core.Documents.Pdf;
using AlmeBex.Core.Layout;
using Windows.Storage;

namespace AlmeBex.Services;

/// <summary>
/// Renders Compose's live preview with the same shared header+description
/// art family as the square design pages. The preview IS the product render (one authority):
/// C2 paper in Day and Night, DMO viewed off Night, the
/// [I] limit and the real request are inside the drawn header, the
/// requirement column is the exact orange-on-Night allowlist geometry, and
/// typography is the shipped embedded PDF faces (also the Night identity
/// outside reading). Rendering is background-thread reading work only — the
/// theme seam, chrome follows the app theme automatically — and it never
/// touches the drawn sheet for a generated export.
/// </summary>
public sealed class CompositionSheetPrinter : ICompositionSheetPrinter
{
    // Live shipped faces: an AcroForm preview must resolve the names its own
    // widgets embed for the same UI. Loaded once.
    private const string ChineseFace = "ms-appx:///Assets/Fonts/NotoSansSC-Regular.ttf";
    private const string LatinFace = "ms-appx:///Assets/Fonts/Nunito-Regular.ttf";

    private readonly ILogger<CompositionSheetPrinter> _logger;

    // One face load at a time: overlapping previews share the faces loaded
    // by the first one.
    private readonly SemaphoreSlim _gate = new(1, 1);

    private IReadOnlyList<FontFace> _faces;

    public CompositionSheetPrinter(
        ILogger<CompositionSheetPrinter> logger) => _logger = logger;

    /// <summary>
    /// Faces load first. ConfigureAwait(true) resumes on the caller's context before rendering.
    /// </summary>
    public async Task<byte[]> PrintAsync(
        int targetUnits,
        string title,
        IReadOnlyList<string> planLines,
        CancellationToken ct)
    {
        var faces = await LoadFacesAsync(ct).ConfigureAwait(true);

        return BookCompositionPdfRenderer.PreviewPdf(
            targetUnits,
            title,
            planLines,
            BookComposer.GenerationReady,
            // Every Day/OLED switch, every surface, re-fills from the
            // CURRENT app theme (the Excel look-up-and-update model);
            // the printer needs no event or subscription of its own.
            BookCompositionSheetTheme.Current(),
            faces,
            ct);
    }

    private async Task<IReadOnlyList<FontFace>> LoadFacesAsync(
        CancellationToken ct)
    {
        // Cancellation while waiting throws before the gate is taken, so the finally does not
        // release it.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Faces are cached only after both loads succeed. A failed load leaves _faces null,
            // and the next call retries.
            if (_faces is null)
            {
                // The list order is fixed: the Chinese face first, then the Latin face.
                var faces = new List<FontFace>(2);
                faces.Add(await ReadEmbeddedFaceAsync(
                    ChineseFace, AlmeBexFonts.NotoSansSC,
                    AlmeBexFonts.PostScriptName.NotoSansSC).ConfigureAwait(false));
                faces.Add(await ReadEmbeddedFaceAsync(
                    LatinFace, AlmeBexFonts.Nunito,
                    AlmeBexFonts.PostScriptName.Nunito).ConfigureAwait(false));
                _faces = faces;
            }

            return _faces;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<FontFace> ReadEmbeddedFaceAsync(
        string uri, string id, string postScriptName)
    {
        var ms = new MemoryStream();
        try
        {
            var file = await StorageFile
                .GetFileFromApplicationUriAsync(new Uri(uri))
                .AsTask();
            using var stream = await file.OpenStreamForReadAsync();
            // The whole file is buffered because FontFace.FromTrueType takes a byte array.
            await stream.CopyToAsync(ms);
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException or UnauthorizedAccessException or ArgumentException)
        {
            // The app ships no font files: an installed face stands in.
            _logger.LogInformation("Font {Uri} not shipped; using a system face for {Id}", uri, id);
            return FontFace.FromTrueType(id, postScriptName, AlmeBexFonts.SystemFaceBytes(id));
        }

        return FontFace.FromTrueType(id, postScriptName, ms.ToArray());
    }
}
