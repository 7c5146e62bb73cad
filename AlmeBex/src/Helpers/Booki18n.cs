/*
 * Holds the book editor's user-facing texts. Fixed labels and status lines are const strings,
 * while messages that carry a count, page number, file name or error text are methods that build
 * the sentence with string interpolation.
 */
namespace AlmeBex.Helpers;

/// <summary>The book editor's status lines and button labels.</summary>
public static class Booki18n
{
    /// <summary>
    /// As const strings, these are compiled into every caller, so a changed wording only reaches
    /// code that is rebuilt against it.
    /// </summary>
    public const string Temp_NewBook = "New book";
    public const string Temp_CasualReuseSummary = "Use the characters already read from your quick scans.";
    public const string Temp_ChooseCoverTitle = "Choose the cover page";

    /// <summary>
    /// Label_GenerateOcr is the primary-button text of OcrDialogHelper.RunOcrWithDialogAsync when
    /// no regenerate label is passed.
    /// </summary>
    public const string Label_ReuseCasual = "Reuse quick-scan text";
    public const string Label_RegenerateOcr = "Read the photo again";
    public const string Label_GenerateOcr = "Read the photo";

    /// <summary>
    /// Status lines are sentences ending in a full stop; Status_OcrRunning and the PDF progress
    /// methods end in an ellipsis instead.
    /// </summary>
    public const string Status_NewBookCreated = "New book created.";
    public const string Status_CasualUpdateNotSupported = "Quick-scan pages can't have book details.";
    public const string Status_PrimaryUpdateNotSupported = "The main textbook's details can't be changed here.";
    public const string Status_BookSuggested = "Book details updated.";
    public const string Status_Saved_Casual = "Quick-scan pages are saved as you go.";
    public const string Status_Saved_Book_Primary = "The main textbook is saved as you go.";
    public const string Status_Saved_Book = "Book saved.";
    public const string Status_PinyinUpdated = "Pinyin updated.";
    public const string Status_NoPinyinNeeded = "This page's pinyin is already complete.";
    public const string Status_AllPinyinUpToDate = "Every page's pinyin is up to date.";
    public const string Status_OcrRunning = "Reading the photo…";
    public const string Status_OcrNoImage = "This page's photo isn't available.";
    public const string Status_OcrCompleted = "Reading finished; nothing was changed.";
    public const string Status_OcrPageNotFound = "This page no longer exists.";
    public const string Status_OcrUpdated = "Page text updated from the photo.";
    public const string Status_OcrNoCandidates = "No page in this book has a photo.";
    public const string Status_PdfImportCanceled = "PDF import canceled.";
    public const string Status_PhotoSaved = "Photo saved to the page.";
    public const string Status_PageImportedPhoto = "Page added from the camera.";
    public const string Status_PageImportedFile = "Page added from a file.";
    public const string Status_PageReplacedPhoto = "Page photo replaced from the camera.";
    public const string Status_PageReplacedFile = "Page photo replaced from a file.";
    public const string Status_PageMovedFirst = "Page moved to the start.";
    public const string Status_PageMovedUp = "Page moved up.";
    public const string Status_PageMovedDown = "Page moved down.";
    public const string Status_PageMovedLast = "Page moved to the end.";
    public const string Status_PageDeleted = "Page deleted.";

    /// <summary>
    /// Chooses the sentence by the notice count: Status_Synced(3, 0) gives "Synced 3 book(s)." and
    /// Status_Synced(3, 2) gives "Synced 3 book(s); 2 need a review."
    /// </summary>
    public static string Status_Synced(int books, int notices) =>
        notices == 0 ? $"Synced {books} book(s)." : $"Synced {books} book(s); {notices} need a review.";
    /// <summary>
    /// The ...Failed methods insert the error text verbatim after a colon, adding no trimming or
    /// closing punctuation.
    /// </summary>
    public static string Status_SyncFailed(string error) => $"Sync failed: {error}";
    public static string Status_CreateFailed(string error) => $"Couldn't create the book: {error}";
    /// <summary>
    /// The page number is shown exactly as passed, so the caller decides whether it counts from 0
    /// or 1.
    /// </summary>
    public static string Status_PageSuggested(int pageNumber) => $"Page {pageNumber} replaced.";
    public static string Status_UpdateFailed(string error) => $"Couldn't update: {error}";
    public static string Status_SaveFailed(string error) => $"Couldn't save: {error}";
    public static string Status_PinyinFailed(string error) => $"Couldn't make pinyin: {error}";
    public static string Status_AllPinyinUpdated(int pages) => $"Pinyin updated on {pages} page(s).";
    public static string Status_OcrFailed(string error) => $"Couldn't read the photo: {error}";
    /// <summary>
    /// A zero count still yields a full sentence, such as "Text updated on 0 page(s)."
    /// </summary>
    public static string Status_OcrUpdatedAll(int pages) => $"Text updated on {pages} page(s).";
    public static string Status_OcrBulkFailed(string error) => $"Couldn't read the photos: {error}";
    public static string Status_PageRefined(int pageNumber) => $"Page {pageNumber} tidied.";
    public static string Status_AiFailed(string error) => $"Tidying failed: {error}";
    public static string Status_PdfImportFailed(string error) => $"PDF import failed: {error}";
    public static string Status_PdfExtractingFile(string fileName, int pages) => $"Reading {fileName} ({pages} pages)…";
    public static string Status_PdfRegionsMissing(string fileName) => $"No pages could be read from {fileName}.";
    public static string Status_PdfSavingFile(string fileName, int pages) => $"Saving {pages} page(s) from {fileName}…";
    /// <summary>
    /// hasText picks the sentence: Status_PdfImported("a.pdf", 5, false) gives "Imported a.pdf: the
    /// book has 5 page(s), none with text yet.", while true ends the sentence after the count.
    /// </summary>
    public static string Status_PdfImported(string fileName, int totalPages, bool hasText) =>
        hasText ? $"Imported {fileName}: the book has {totalPages} page(s)."
                : $"Imported {fileName}: the book has {totalPages} page(s), none with text yet.";
    public static string Status_SettingsOpenFailed(string error) => $"Couldn't open settings: {error}";
    public static string Status_PhotoFailed(string error) => $"Couldn't use the photo: {error}";
    public static string Status_PageImportFailed(string error) => $"Couldn't add the page: {error}";
    public static string Status_PageReplaceFailed(string error) => $"Couldn't replace the photo: {error}";
    public static string Status_PageReplaceFromFileFailed(string error) => $"Couldn't replace the photo from the file: {error}";
    public static string Status_PageDeleteFailed(string error) => $"Couldn't delete the page: {error}";
}
