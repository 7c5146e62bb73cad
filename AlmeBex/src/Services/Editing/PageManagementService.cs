using Microsoft.Extensions.Logging;
using Velbelor.Telemetry;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Blob;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Services.Editing;

/// <summary>Page-management service. Writes pages and book titles through the repositories,
/// and keeps page images for interpret-from-image (upload to the <c>book-pages</c> Storage bucket + optional local OCR).
/// Usage is reported through telemetry.</summary>
public sealed class PageManagementService
{
    /// <summary>
    /// All page images are uploaded to this one Storage bucket. Changing the name sends new uploads
    /// to a different bucket from images stored under the old name.
    /// </summary>
    private const string PagesBucket = "book-pages";

    private readonly IBookRepository _books;
    private readonly IPageRepository _pages;
    private readonly IBlobStorageService _blobs;
    private readonly IAuthService _auth;
    /// <summary>
    /// Reads text from a stored page image on this machine for interpret-from-image. The summary
    /// calls this step optional.
    /// </summary>
    private readonly IOcrService _ocr;
    private readonly IVelbelorTelemetry _telemetry;
    private readonly ILogger _logger;

    public PageManagementService(
        IBookRepository books,
        IPageRepository pages,
        IBlobStorageService blobs,
        IAuthService auth,
        IOcrService ocr,
        IVelbelorTelemetry telemetry,
        ILogger logger,
        TimeSpan signedUrlValidity)
    {
        _books = books;
        _pages = pages;
        _blobs = blobs;
        _auth = auth;
        _ocr = ocr;
        _telemetry = telemetry;
        _logger = logger;
    }
}
