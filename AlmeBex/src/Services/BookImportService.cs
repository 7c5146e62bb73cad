/*
 * Imports a PDF as a cloud book in two phases. ImportAsync extracts pages through the PDF import
 * service. When either text option is set, it wraps each page, guesses one language for the whole
 * book, and fills each page's CleanText. That text comes straight from the text layer for pages
 * the reconstruction policy keeps local, and from the LLM normaliser for pages it routes to the
 * cloud, with optional phonetic aid. RunAtomicImportAsync then derives metadata, creates the book,
 * uploads page images and writes page rows in batches of eight, finishes the import and rereads
 * the book. Progress moves through the Cleaning, Uploading and Complete stages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Velbelor.Telemetry;
using AlmeBex.Core.Tables;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Blob;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Diagnostics;
using AlmeBex.Core.CloudBackend.Enrichment;
using AlmeBex.Core.Text;
using AlmeBex.Core.Text.Lexicon;
using AlmeBex.Core.Text.Segmentation;
using AlmeBex.Telemetry;

namespace AlmeBex.Services;

/// <summary>
/// Imports a PDF into the cloud: renders pages, uploads each page image to
/// the blob Storage as a durable source of truth, then writes the book and
/// its rows in one atomic server-side RPC (brief §9). A failure never leaves
/// a partial book. Optionally runs AI text reconstruction per page and shifts
/// the page→text alignment by PdfPig's detected leading blank pages
/// (brief §8.5) so one scan action serves the original and the clean text.
/// </summary>
public sealed class BookImportService : IBookImportService
{
    /// <summary>Blob bucket for imported page images (see migrations).</summary>
    private const string PagesBucket = "book-pages";

    private readonly IPdfImportService _pdfImport;
    private readonly IBookRepository _books;
    private readonly IPageRepository _pages;
    private readonly IBlobStorageService _blobs;
    private readonly IAuthService _auth;
    private readonly IEnrichmentService _enrichment;
    private readonly ILlmTextService _llm;
    private readonly IPinyinService _pinyin;
    private readonly IVelbelorTelemetry _telemetry;
    private readonly ILogger<BookImportService> _logger;

    public BookImportService(
        IPdfImportService pdfImport,
        IBookRepository books,
        IPageRepository pages,
        IBlobStorageService blobs,
        IAuthService auth,
        IEnrichmentService enrichment,
        ILlmTextService llm,
        IPinyinService pinyin,
        IVelbelorTelemetry telemetry,
        ILogger<BookImportService> logger)
    {
        _pdfImport = pdfImport;
        _books = books;
        _pages = pages;
        _blobs = blobs;
        _auth = auth;
        _enrichment = enrichment;
        _llm = llm;
        _pinyin = pinyin;
        _telemetry = telemetry;
        _logger = logger;
    }

    /// <summary>
    /// Mirrors the PDF import service's support flag.
    /// </summary>
    public bool IsSupported => _pdfImport.IsSupported;

    public async Task<BookImportOutcome> ImportAsync(
        string pdfPath,
        BookImportOptions options,
        IProgress<BookImportProgress> progress,
        CancellationToken ct)
    {
        // fileTitle below reads this only when Title is non-blank, so the book gets the trimmed
        // caller title: "  Book 1 " becomes "Book 1".
        var title = string.IsNullOrWhiteSpace(options.Title)
            ? "Imported book" : options.Title.Trim();

        // Serialising an anonymous object limits the log line to these four settings.
        _logger.LogInformation(
            "import {Stage} opts={OptionsJson}",
            "started",
            JsonSerializer.Serialize(new
            {
                options.Provider,
                options.IncludeOriginalText,
                options.IncludeCleanText,
                options.PhoneticAid,
            }));

        var result = await _pdfImport.ImportAsync(pdfPath, ct, options.LanguageCode);
        // A title the caller gave names the book; else the PDF's own title does.
        var fileTitle = string.IsNullOrWhiteSpace(options.Title) ? result.Title : title;

        // This list is filled only inside the text-option branch, and it is what
        // RunAtomicImportAsync uploads, counts and returns.
        var pages = new List<ImportedPage>();
        // The language the caller chose names the book. Without one, "und" (the BCP 47 undetermined
        // tag) stays when no text option is set, when no page has text, or when the guess carries no tag.
        string language = options.LanguageCode ?? "und";
        if (options.IncludeOriginalText || options.IncludeCleanText)
        {
            foreach (var page in result.Pages)
            {
                // Each image gets its own MemoryStream, kept until its upload batch has been
                // written. A page with no image data gets a null stream.
                pages.Add(new ImportedPage
                {
                    PageNumber = page.PageNumber,
                    ExtractedText = page.ExtractedText,
                    TextSource = page.TextSource,
                    ImageStream = page.ImageData is null ? null : new MemoryStream(page.ImageData),
                });
            }

            var texts = pages.Select(p => p.ExtractedText)
                .Where(t => !string.IsNullOrWhiteSpace(t)).ToList();
            // Built once over every non-blank page text. Page routing and page adaptation below
            // both reuse it.
            var lex = new Lexicon(
                texts, PinyinIndex.FromService(_pinyin));
            // Unless one was chosen, one default-language guess for the whole book (brief §16) —
            // every page gets it; mixed-language books can split later.
            var detected = texts.Count == 0 ? LanguageGuess.Unknown
                : LanguageGuesser.Guess(string.Join('\n', texts));
            // Precedence is the caller's code, then the guess's tag, then "und". For example, a
            // null LanguageCode with a tagless guess gives "und".
            language = options.LanguageCode ?? detected.Tag ?? "und";
            // Blank pages get the book language too, even though they take no further part in
            // cleaning.
            foreach (var p in pages)
            {
                p.Language = language;
            }

            // PDF text-layer fast path (brief: fast internal winners over the
            // LLM; make-or-make AI criteria — see PdfTextReconstruction). Pages
            // with a trustworthy extracted text layer and no phonetic aid that is
            // essentially clean (no Latin words, no emoji) become their own clean
            // text — no cloud call. Parking lot (documented, not broken): Latin
            // words and emoji in the source are not scrubbed by the LLM yet, and
            // phonetic-aid is always the LLM path. A page that fails the bar keeps
            // the LLM path, which is the safety net.
            var builtInWords = options.PhoneticAid ? await PhoneticGlosser
                .WordsAsync(texts.ToArray(), language, "en",
                    _pinyin, ct) ?? Array.Empty<string>() :
                Array.Empty<string>();
            // This set is null when phonetic aid is off or the glosser returned null or no words.
            // Later calls receive that null.
            var builtInSet = builtInWords.Count == 0
                ? null
                : new HashSet<string>(
                    builtInWords, StringComparer.Ordinal);
            // Blank pages are left out here, so they never receive CleanText on any path.
            var remaining = pages
                .Where(p => !p.IsBlankPage).ToList();
            var cloudPages = remaining;
            // One atlas is shared by every WithAid call in this import, on both the fast and the
            // cloud paths.
            var atlas = new PhoneticGlossAtlas(_pinyin);
            if (options.IncludeCleanText)
            {
                var textPages = remaining
                    .Select(p => (p.PageNumber, p.ExtractedText)).ToArray();
                // The provider setting chooses the policy, which drives routing, language
                // acceptance and candidate rejection below.
                var policy = TextReconstructionPolicy
                    .FromSettings(options.Provider);
                // The result is the list sent to the LLM. RoutablePageNumbers receives the page
                // texts, the lexicon and whether the fast tier needs a pinyin index.
                cloudPages = PdfTextReconstruction
                    .EnsureUnadaptedRepurposePages(
                        cloudPages,
                        PdfTextReconstruction.RoutablePageNumbers(
                            textPages, lex,
                            policy.RequirePinyinIndexForFastTier),
                        policy);
                var adaptedPages = PdfTextReconstruction
                    .ApplyToImportedPages(
                        remaining, textPages, lex);
                // Adapted pages that were not sent to the cloud take their extracted text as clean
                // text. Cloud pages get theirs from the LLM loop.
                var externallyEscalated = cloudPages.ToHashSet();
                foreach (var adapted in adaptedPages)
                {
                    if (!externallyEscalated.Contains(adapted))
                    {
                        adapted.CleanText = adapted.ExtractedText;
                    }
                }

                // Fast pages are all non-blank pages outside cloudPages. With phonetic aid on,
                // their CleanText is rewritten in place with the aid added.
                var fast = new HashSet<ImportedPage>(
                    remaining.Where(p => !cloudPages.Contains(p)));
                if (options.PhoneticAid)
                {
                    foreach (var p in fast)
                    {
                        p.CleanText = PhoneticGlosser
                            .WithAid(
                                p.CleanText, language,
                                _pinyin, atlas, builtInSet, out _);
                    }
                }

                // No cloud call is made when every non-blank page qualified for the fast path.
                if (cloudPages.Count > 0)
                {
                    // The fastPages figure counts blank pages too. For example, 10 pages with 2
                    // blank and 3 routed to the cloud logs fastPages=7.
                    _logger.LogInformation(
                        "import {Stage} fastPages={Fast} cloudPages={Cloud}",
                        "text-layer-adopted", pages.Count - cloudPages.Count,
                        cloudPages.Count);
                    // Used as the Total in Cleaning progress, so that progress counts cloud pages
                    // only.
                    var totalPages = cloudPages.Count;
                    // Texts and languages are passed in cloudPages order. The loop below pairs
                    // cleaned[i] with cloudPages[i], so it relies on one result per page in the
                    // same order.
                    var cleaned = await _llm.NormalizePagesAsync(
                    cloudPages.Select(p =>
                        (p.ExtractedText, (string)p.Language)),
                    options.Provider, ct,
                    progress: progress is null ? null : new Progress<int>(done =>
                    {
                        progress.Report(new BookImportProgress
                        {
                            Stage = BookImportStage.Cleaning,
                            Current = done,
                            Total = totalPages,
                        });
                    }));
                    for (int i = 0; i < cloudPages.Count; i++)
                    {
                        var cleanedPage = cleaned[i];
                        // The policy settles the page language from the model's reported language
                        // and the book language. Both the aid and the rejection check use the
                        // result.
                        var acceptedLanguage =
                            policy.AcceptPageLanguage(
                                cleanedPage.Language,
                                cloudPages[i].Language);
                        // A result is used only when the call succeeded and the policy does not
                        // reject the candidate against the source text.
                        if (cleanedPage.Succeeded &&
                            !policy.RejectCandidate(
                                cloudPages[i].ExtractedText,
                                cleanedPage.Text,
                                cloudPages[i].Language,
                                acceptedLanguage,
                                builtInSet))
                        {
                            // With phonetic aid on, the aid is added in the accepted language
                            // rather than the book language.
                            var candidate = options.PhoneticAid
                                ? PhoneticGlosser.WithAid(
                                    cleanedPage.Text, acceptedLanguage,
                                    _pinyin, atlas, builtInSet, out _) :
                                cleanedPage.Text;
                            // If the source is substantially upside-down, the candidate's
                            // upside-down brackets are inverted. Otherwise, when the policy says
                            // to preserve exact leading blank delimiters, they are reconciled with
                            // the source. In all other cases the candidate is used as-is.
                            cloudPages[i].CleanText =
                                PdfTextReconstruction.HasSubstantialUpsideDown(
                                    cloudPages[i].ExtractedText)
                                ? AnkiExportService.InvertUpsideDownBrackets(
                                    candidate)
                                : (TextReconstructionPolicy
                                    .ShouldPreserveExactLeadingBlankDelimiters(
                                        cloudPages[i].ExtractedText,
                                        cloudPages[i].PhoneticAidPage)
                                        ? TextReconstructionPolicy
                                            .ReconcileLeadingBlankBrackets(
                                                cloudPages[i].ExtractedText,
                                                candidate)
                                        : candidate);
                        }
                        else
                        {
                            // A failed or rejected page only gains a text-cleaning diagnostic. Its
                            // CleanText is left as it was.
                            cloudPages[i].CloudDiagnostic =
                                new CloudDiagnosticInfo(
                                    CloudDiagnosticComponent.TextCleaning,
                                    CloudDiagnosticCategory.InvalidResponse);
                        }
                    }

                    // Counts cloud pages whose CleanText is set and differs from the extracted
                    // text. This figure is logged only.
                    var changed = cloudPages.Count(p =>
                        p.CleanText is not null && p.CleanText != p.ExtractedText);
                    _logger.LogInformation(
                        "import {Stage} pages={Pages} changed={Changed}",
                        "cleaned", totalPages, changed);
                }
            }
            else
            {
                // Without the clean-text option, each non-blank page's clean text is its extracted
                // text, with no cloud call.
                foreach (var p in remaining)
                {
                    p.CleanText = p.ExtractedText;
                }
            }

            _logger.LogInformation(
                "import {Stage}",
                "ocr-and-normalize-done");
        }

        // Always the full, unedited source count (§8.7): a phonetic-aid-only or
        // no-cloud-option import still reports how many pages the source had.
        var sourcePageCount = result.Pages.Count;
        // True when a provider is set or phonetic aid is on. For example, a null Provider with
        // PhoneticAid false gives false.
        var hasPhoneticAid = options.Provider is
            not null || options.PhoneticAid;

        // This first Uploading report uses the source page count as its total.
        // RunAtomicImportAsync then reports with its own page count.
        progress?.Report(new BookImportProgress
        {
            Stage = BookImportStage.Uploading, Total = sourcePageCount,
        });
        return await RunAtomicImportAsync(
            progress, fileTitle, ct, pages,
            hasPhoneticAid, language);
    }

    /// <summary>
    /// Needs the book id to stay the same across create, batch writes, finish and reread. It throws
    /// if the final reread returns nothing.
    /// </summary>
    private async Task<BookImportOutcome> RunAtomicImportAsync(
        IProgress<BookImportProgress> progress,
        string fileTitle,
        CancellationToken ct,
        IReadOnlyList<ImportedPage> pages,
        bool hasPhoneticAid,
        string language)
    {
        var totalPages = pages.Count;
        // Never hold uncommitted source bytes in one growing import buffer.
        // Persist each page exactly once below; only a bounded in-flight
        // window remains in memory.
        const int pageBatchSize = 8;
        // The id is generated here, not by the server. Every later call addresses the book with
        // it.
        var bookId = Guid.NewGuid();
        _logger.LogInformation(
            "import {Stage}",
            "atomic-create-start");
        // Metadata is derived before the book is created. Its inputs are the title, the language,
        // the first three pages' text joined by newlines, and the page count.
        var imported = await _books.ImportAtomicAsync(
            new AtomicBookImport
            {
                InitialMetadata = await _enrichment.DeriveMetadataAsync(
                    new MetadataHints
                    {
                        LooseFields = new Dictionary<string, string>
                        {
                            ["original"] = fileTitle,
                            ["language"] = language,
                        },
                        ExtractedText = string.Join(
                            '\n', pages.Take(3)
                            .Select(page => page.ExtractedText)),
                        FileName = fileTitle,
                        PageCount = totalPages,
                    },
                    ct),
                BookId = bookId,
                HasPhoneticAid = hasPhoneticAid,
                Language = language,
                PageCount = totalPages,
            },
            ct);

        if (progress is not null)
        {
            progress.Report(new BookImportProgress
            {
                Stage = BookImportStage.Uploading,
                Total = totalPages,
            });
        }

        // Pages are processed in fixed windows. For example, 20 pages gives offsets 0, 8 and 16,
        // with batches of 8, 8 and 4.
        for (var offset = 0; offset < pages.Count; offset += pageBatchSize)
        {
            var batch = pages.Skip(offset).Take(pageBatchSize).ToList();
            var uploads = new Task[batch.Count];
            for (var index = 0; index < batch.Count; index++)
            {
                // Copying the page to a per-iteration local gives each upload callback its own
                // page.
                var current = batch[index];
                // A page without an image has nothing to upload.
                uploads[index] = current.ImageStream is null ? Task.CompletedTask : UploadPageAsync(
                    current, current.ImageStream,
                    result => current.ImageStoragePath =
                        result.StoragePath, ct);
            }

            // Rows are written only after the whole batch has uploaded, so any storage path
            // recorded through the callback is set before ToDto runs. If any upload throws, that
            // batch's rows are not written.
            await Task.WhenAll(uploads);
            // The first batch always replaces. Later batches append only when the book was newly
            // created; for any other creation status, every batch replaces.
            await _pages.ImportBatchAtomicAsync(
                bookId,
                offset == 0 || imported.Status != ImportCreationStatus.Created
                    ? ReplaceMode.Replace : ReplaceMode.Append,
                batch.Select(page => page.ToDto()), ct);
            // Streams are released once their rows are written, so at most one batch of images
            // stays in memory.
            foreach (var page in batch)
            {
                page.ImageStream?.Dispose();
                page.ImageStream = null;
            }

            // For example, with 20 pages the third batch reports min(20, 16 + 4) = 20.
            progress?.Report(new BookImportProgress
            {
                Stage = BookImportStage.Uploading,
                Current = Math.Min(pages.Count, offset + batch.Count),
                Total = totalPages,
            });
        }

        _logger.LogInformation(
            "import {Stage}",
            "page-rows-imported");
        // Finishing is called only after every batch has been written.
        await _books.FinishAtomicImportAsync(
            bookId, totalPages, ct);
        _logger.LogInformation(
            "import {Stage}",
            "atomic-finished");

        // A missing book after a finished import is raised as a WebException with status
        // ReceiveFailure.
        var snapshot = await _books.GetByIdAsync(bookId, ct)
            ?? throw new System.Net.WebException(
                "The atomic import completed but final book read was empty.",
                null, System.Net.WebExceptionStatus.ReceiveFailure, null);
        var book = BookItem.FromDto(snapshot);

        progress?.Report(new BookImportProgress
        {
            Stage = BookImportStage.Complete,
            Current = totalPages, Total = totalPages,
        });

        _telemetry.Track(BookImportTelemetry.Event(
            book, totalPages, TelemetryResult.Success));
        // The id and title come from the reread book. The blank count covers the imported list.
        return new BookImportOutcome(book.Id, book.Title, totalPages, pages,
            pages.Count(p => p.IsBlankPage));
    }

    /// <summary>
    /// Each image goes to "book-pages" at the path page number + ".png" in invariant culture, so
    /// page 12 becomes "12.png", with owner-only authenticated access.
    /// </summary>
    private async Task<StorageUploadResult> UploadPageAsync(
        ImportedPage page,
        System.IO.Stream stream,
        Action<StorageUploadResult> recordIntent,
        CancellationToken ct)
    {
        // A seekable stream is rewound so that a reused stream is uploaded from its first byte.
        if (stream.CanSeek)
        {
            stream.Position = 0;
        }

        return await _blobs.UploadAsync(
            new BlobUploadRequest
            {
                Bucket = PagesBucket,
                ObjectPath =
                    page.PageNumber.ToString(
                        CultureInfo.InvariantCulture) + ".png",
                ContentType = "image/png",
                PublishAccess = BlobPublishAccess.AuthenticatedOwner,
            },
            recordIntent,
            async (_, uploadStream, token) =>
            {
                // 81,920 bytes is the default buffer size of Stream.CopyToAsync. The flush pushes
                // any buffered bytes out before the delegate completes.
                await stream.CopyToAsync(uploadStream, 81_920, token);
                await uploadStream.FlushAsync(token);
            },
            ct);
    }
}
