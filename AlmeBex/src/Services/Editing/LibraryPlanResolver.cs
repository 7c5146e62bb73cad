/*
 * Stores book and page repositories, blob storage, a logger and an optional cloud OCR service, all
 * set once by the constructor and never reassigned afterwards.
 */
using Microsoft.Extensions.Logging;
using AlmeBex.Core.Assistant.Actions;
using AlmeBex.Core.CloudBackend.Data.Blob;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Enrichment;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Editing;

namespace AlmeBex.Services.Editing;

public sealed class LibraryPlanResolver
{
    private readonly IBookRepository _books;
    private readonly IPageRepository _pages;
    private readonly IBlobStorageService _blobs;
    private readonly ILogger<LibraryPlanResolver> _logger;
    /// <summary>
    /// Null when no OCR service is supplied, so any use must check for null first.
    /// </summary>
    private readonly ICloudOcrService? _cloudOcr;

    public LibraryPlanResolver(
        IBookRepository books,
        IPageRepository pages,
        IBlobStorageService blobs,
        ILogger<LibraryPlanResolver> logger,
        ICloudOcrService? cloudOcr = null)
    {
        _books = books;
        _pages = pages;
        _blobs = blobs;
        _logger = logger;
        _cloudOcr = cloudOcr;
    }
}
