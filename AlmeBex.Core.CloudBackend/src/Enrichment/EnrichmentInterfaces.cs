namespace AlmeBex.Core.CloudBackend.Enrichment;

/// <summary>Copies a book into a reader's library through the share function.</summary>
public interface IBookSharingService
{
    Task<BookShareResult> ShareBookAsync(Guid bookId, Guid readerId, CancellationToken ct);
}

/// <summary>A signed link that opens the web app already signed in.</summary>
public interface IAppWebHandoffService
{
    Task<string> CreateHandoffUrlAsync(string tier = "pro", string destination = "overview", CancellationToken ct = default);
}

/// <summary>Pinyin and English for page text and word lists.</summary>
public interface ILlmTextService
{
    bool IsConfigured { get; }

    Task<PageTextResult> TranslatePageAsync(string text, bool wantPinyin, bool wantEnglish, string? language,
        string? pinyinHint, CancellationToken ct);

    Task<ListTextResult> TranslateListAsync(IReadOnlyList<string> items, bool wantPinyin, bool wantEnglish,
        IReadOnlyList<string>? pinyinHints, string? language, CancellationToken ct);

    /// <summary>
    /// Cleans each page's extracted text (broken lines, stray characters) through the text-cleaning
    /// function: one result a page, in the pages' order. <paramref name="progress"/> gets the number
    /// of pages done.
    /// </summary>
    Task<IReadOnlyList<NormalizedPageText>> NormalizePagesAsync(IEnumerable<(string? Text, string? Language)> pages,
        string? provider, CancellationToken ct, IProgress<int>? progress = null);
}

/// <summary>Text recognition through the OCR function.</summary>
public interface ICloudOcrService
{
    bool IsConfigured { get; }

    Task<string?> RecognizeAsync(byte[] imageBytes, CancellationToken ct);

    Task<OcrRecognitionResult?> RecognizeAsync(byte[] pngBytes, string? provider, string? language, bool listGrid,
        bool spellingList, CancellationToken ct);
}

/// <summary>Fills a book's metadata from its file, ISBN, cover and an LLM.</summary>
public interface IEnrichmentService
{
    Task<EnrichmentResult> EnrichAsync(Guid bookId, EnrichmentOverrides? overrides, CancellationToken ct);

    /// <summary>A new book's first metadata from what is known before the book exists.</summary>
    Task<DerivedBookMetadata> DeriveMetadataAsync(MetadataHints hints, CancellationToken ct);
}

/// <summary>Puts the example books into a new family's library once.</summary>
public interface IExampleLibrarySeeder
{
    Task<int> EnsureSeededAsync(CancellationToken ct);
}
