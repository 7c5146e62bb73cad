/*
 * Gathers the PDF import, book import, image capture and session repository services in one
 * coordinator, along with a logger. It takes them all through its constructor and keeps them in
 * read-only fields. The logger is the non-generic ILogger, so the caller picks its category.
 */
using Microsoft.Extensions.Logging;

namespace AlmeBex.Services.Editing;

public sealed class ImportScanCoordinator
{
    private readonly IPdfImportService _pdfImport;
    private readonly IBookImportService _bookImport;
    private readonly IImageCaptureService _imageCapture;
    private readonly AlmeBex.Core.CloudBackend.Data.Repositories.ISessionRepository _sessions;
    private readonly ILogger _logger;

    public ImportScanCoordinator(
        IPdfImportService pdfImport,
        IBookImportService bookImport,
        IImageCaptureService imageCapture,
        AlmeBex.Core.CloudBackend.Data.Repositories.ISessionRepository sessions,
        ILogger logger)
    {
        _pdfImport = pdfImport;
        _bookImport = bookImport;
        _imageCapture = imageCapture;
        _sessions = sessions;
        _logger = logger;
    }
}
