/*
 * Declares two result records for page text and a book-processing service that takes blob storage,
 * pinyin, language-model text, OCR and OCR-routing services through its constructor and keeps each
 * in a read-only field.
 */
using AlmeBex.Core.CloudBackend.Data.Blob;
using AlmeBex.Core.CloudBackend.Enrichment;
using AlmeBex.Core.Text;
using Microsoft.Extensions.Logging;

namespace AlmeBex.Services.Editing;

public sealed record RecapturedText(string Text, string TextSource);

public sealed record RefinedPageText(string Pinyin, string English)
{
    /// <summary>
    /// A single shared empty value. Record equality also makes any freshly built pair of two empty
    /// strings equal to it.
    /// </summary>
    public static RefinedPageText None { get; } = new(string.Empty, string.Empty);
}

public sealed class BookProcessingService
{
    private readonly IBlobStorageService _blobs;
    private readonly IPinyinService _pinyin;
    private readonly ILlmTextService _llm;
    private readonly IOcrService _ocr;
    private readonly IOcrRouter _ocrRouter;

    public BookProcessingService(
        IBlobStorageService blobs,
        IPinyinService pinyin,
        ILlmTextService llm,
        IOcrService ocr,
        IOcrRouter ocrRouter)
    {
        _blobs = blobs;
        _pinyin = pinyin;
        _llm = llm;
        _ocr = ocr;
        _ocrRouter = ocrRouter;
    }

    public bool CanRecapture { get; }
}
