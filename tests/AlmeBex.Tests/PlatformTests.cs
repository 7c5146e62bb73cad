/*
 * Exercises the desktop platform services end to end. Speech synthesised by espeak-ng is sent
 * through the edge-function transcriber, and the test expects at least one spoken word back. A
 * word drawn with Skia must be read back by the Tesseract OCR service. The speech test needs the
 * EdgeServer collection fixture for its functions URL.
 */
using System.Diagnostics;
using AlmeBex.Core.CloudBackend.Asr;
using AlmeBex.Core.CloudBackend.Configuration;
using AlmeBex.Core.CloudBackend.Enrichment;
using AlmeBex.Platforms.iOS;
using AlmeBex.Services.Desktop;
using Microsoft.Extensions.Logging.Abstractions;
using SkiaSharp;
using Xunit;

namespace AlmeBex.Tests;

/// <summary>The desktop's platform services over espeak-ng, tesseract and the edge-function server (pocketsphinx).</summary>
[Collection(nameof(EdgeServer))]
public class PlatformTests
{
    /// <summary>
    /// Session storage that saves nothing and always loads a fixed access token, so the client
    /// counts as signed in without a real account.
    /// </summary>
    private sealed class SignedIn : Supabase.Gotrue.Interfaces.IGotrueSessionPersistence<Supabase.Gotrue.Session>
    {
        public void SaveSession(Supabase.Gotrue.Session session) { }
        public void DestroySession() { }
        public Supabase.Gotrue.Session? LoadSession() => new() { AccessToken = "test-token", ExpiresIn = 3600 };
    }

    [Fact]
    public async Task SpokenWordsAreTranscribedThroughTheEdgeFunction()
    {
        var wav = Path.Combine(Directory.CreateTempSubdirectory("almebex-asr-").FullName, "take.wav");
        // espeak-ng writes the spoken words at 120 words per minute to a WAV file; the test waits
        // for it to finish before transcribing.
        Process.Start("espeak-ng", ["-v", "en-us", "-s", "120", "-w", wav, "three, two, one"])!.WaitForExit();

        var options = new CloudBackendOptions();
        options.Supabase.Url = "Host=127.0.0.1";
        // Points the functions URL at the stub edge server, which starts once for the collection.
        options.Supabase.FunctionsUrl = await EdgeServer.UrlAsync();
        var client = new Supabase.Client(options.Supabase.Url, options: new Supabase.SupabaseOptions { SessionHandler = new SignedIn() });
        // Pulls the fixed session from SignedIn into the client's auth state.
        client.Auth.LoadSession();
        var asr = new CloudAsrService(new EdgeFunctionTranscriber(
        new EdgeFunctionClient(client, options, NullLogger<EdgeFunctionClient>.Instance), options,
        NullLogger<EdgeFunctionTranscriber>.Instance), NullLogger<CloudAsrService>.Instance);

        var result = await asr.TranscribeAsync(wav, "en");

        // pocketsphinx hears espeak-ng's voice poorly: some of the words, not all.
        Assert.False(string.IsNullOrWhiteSpace(result.Text));
        // Splits the transcript on spaces and passes if any one of the three spoken numbers
        // appears.
        Assert.Contains(result.Text!.Split(' '), w => w is "three" or "two" or "one");
    }

    [Fact]
    public async Task PrintedWordIsReadByTesseract()
    {
        // Draws black antialiased 72-point text on a white 640×200 canvas and encodes it as PNG
        // for the OCR service.
        using var surface = SKSurface.Create(new SKImageInfo(640, 200));
        surface.Canvas.Clear(SKColors.White);
        using var font = new SKFont(SKTypeface.Default, 72);
        using var ink = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        surface.Canvas.DrawText("Elephant", 40, 130, font, ink);
        using var png = surface.Snapshot().Encode(SKEncodedImageFormat.Png, 100);

        var result = await new TesseractOcrService(NullLogger<TesseractOcrService>.Instance)
            .RecognizeTextAsync(png.ToArray(), CancellationToken.None, ["en"]);

        // On failure, the service's error text becomes the assert message.
        Assert.True(result.Success, result.Error);
        Assert.Contains("Elephant", result.Text);
    }

}
