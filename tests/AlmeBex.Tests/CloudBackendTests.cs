/*
 * Drives the cloud repositories against a freshly signed-up family. A book goes from draft to
 * published, is assigned and is edited through an approved request; word-list practice and test
 * results are saved; a local SQLite mirror stores and reads back a book; and a generated PDF is
 * imported as a draft with its page texts and pictures. Each test signs up its own account, so the
 * lists it reads back hold only the rows that test wrote.
 */
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Configuration;
using AlmeBex.Core.CloudBackend.Connectivity;
using AlmeBex.Core.CloudBackend.Data.Blob;
using AlmeBex.Core.CloudBackend.Data.LocalMirror;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Enrichment;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Teaching;
using AlmeBex.Core.Text;
using AlmeBex.Services;
using AlmeBex.Services.Desktop;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using SkiaSharp;
using Velbelor.Telemetry;
using Xunit;

namespace AlmeBex.Tests;

/// <summary>Needs the local cloud database that .ci/db starts.</summary>
public class CloudBackendTests
{
    /// <summary>A parent signs up, confirms the mailed code and makes a family.</summary>
    private static async Task<(Supabase.Client Client, SupabaseAuthService Auth, DefaultConnectivity Connectivity)> SignUpAsync()
    {
        // The fourth value from the shared sign-up helper is not needed here and is discarded.
        var (client, auth, connectivity, _) = await TestAccounts.SignUpAsync("Test family");
        return (client, auth, connectivity);
    }

    private static LocalMirror NewMirror()
    {
        // Each call gets its own new temporary directory, so no two mirrors share a database file.
        var file = Path.Combine(Directory.CreateTempSubdirectory("almebex-mirror-").FullName, "mirror.db");
        // The factory is built through a service collection because LocalMirror takes an
        // IDbContextFactory rather than a context.
        var factory = new ServiceCollection()
            .AddDbContextFactory<AlmeBexLocalDbContext>(o => o.UseSqlite($"Data Source={file}"))
            .BuildServiceProvider().GetRequiredService<IDbContextFactory<AlmeBexLocalDbContext>>();
        return new LocalMirror(factory, NullLogger<LocalMirror>.Instance);
    }

    [Fact]
    public async Task BookIsDraftedFoundPublishedAssignedAndEditedInTheCloudDatabase()
    {
        var (client, auth, connectivity) = await SignUpAsync();
        // auth.Uid serves as the family id and CurrentUserId as the parent adding the book; the
        // later asserts compare the stored FamilyId and AddedBy with these two values.
        var (family, me) = (auth.Uid!.Value, auth.CurrentUserId!.Value);

        // The gate is handed to every repository in this test and is disposed when the test ends.
        using var gate = new RealtimeConnectionGate(client, connectivity, NullLogger<RealtimeConnectionGate>.Instance);
        var books = new SupabaseBookRepository(client, auth, new SupabaseBlobStorage(client, NullLogger<SupabaseBlobStorage>.Instance),
            gate, NullLogger<SupabaseBookRepository>.Instance);
        // Random 32-hex-digit hashes make the duplicate check below find this draft's hashes
        // rather than those of books from earlier runs.
        var (contentHash, coverHash) = (Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"));
        var bookId = await books.CreateDraftAsync(new NewBookDraft(family, me, "The Cat", ContentHash: contentHash, CoverPHash: coverHash));

        // Both flags are true because the draft just created carries both hashes, even though it
        // is not yet published.
        Assert.Equal(new DuplicateCheckResult(true, true), await books.CheckDuplicateAsync(contentHash, coverHash));
        Assert.Equal(BookStatus.Draft, (await books.GetByIdAsync(bookId))!.Status);
        // Publishing changes the status and stamps PublishedAt, and both are asserted next.
        await books.PublishAsync(bookId);
        var book = (await books.GetByIdAsync(bookId))!;
        Assert.Equal((BookStatus.Published, "The Cat", family, me), (book.Status, book.Title, book.FamilyId, book.AddedBy));
        Assert.NotNull(book.PublishedAt);

        var assignments = new SupabaseAssignmentRepository(client, auth, gate, NullLogger<SupabaseAssignmentRepository>.Instance);
        // The target is 2, and because nothing has been read yet, Remaining also comes back as 2.
        var assignmentId = await assignments.CreateAsync(new NewAssignment(me, AssignmentKind.EchoReading, bookId, TargetCount: 2));
        var assigned = Assert.Single(await assignments.ListForReaderAsync(me));
        Assert.Equal((assignmentId, bookId, "The Cat", AssignmentKind.EchoReading, 2, 2, "Parent", family),
            (assigned.Id, assigned.BookId, assigned.BookTitle, assigned.Kind, assigned.TargetCount, assigned.Remaining,
             assigned.AuthorName, assigned.FamilyId));

        // An approved edit request's proposed fields land on the book.
        var edits = new SupabaseBookEditRequestRepository(client, auth, gate, books, NullLogger<SupabaseBookEditRequestRepository>.Instance);
        // SubmitAsync returns the request id, which goes straight to ApproveAsync. The request
        // proposes a new Title as JSON with a reason, and the approval carries a note.
        await edits.ApproveAsync(await edits.SubmitAsync(bookId, """{"Title": "The Black Cat"}""", "a word is missing"), "thanks");
        Assert.Equal("The Black Cat", (await books.GetByIdAsync(bookId))!.Title);
    }

    [Fact]
    public async Task WordListPracticeAndTestAreSavedUnderTheReadersFamily()
    {
        var (client, auth, _) = await SignUpAsync();
        // The session repository takes its constructor arguments in a different order from the
        // book repositories: client, logger, then auth.
        var sessions = new SupabaseFlashcardSessionRepository(client, NullLogger<SupabaseFlashcardSessionRepository>.Instance, auth);
        // A fresh Guid with no book row behind it; the session and test are stored with it as they
        // are.
        var bookId = Guid.NewGuid();

        var id = await sessions.RecordAsync(bookId, cardsTotal: 5, cardsSeen: 4, completed: false, sectionIndex: 1);

        // Single works because the account is new, so this is its only session.
        var saved = Assert.Single(await sessions.QueryAsync(auth.CurrentUserId));
        // FamilyId must equal the signed-in account's Uid, so the session lands under the reader's
        // family without the caller passing it.
        Assert.Equal((id, auth.Uid!.Value, (Guid?)bookId, 5, 4, false), ((Guid?)saved.Id, saved.FamilyId, saved.BookId, saved.CardsTotal, saved.CardsSeen, saved.Completed));

        var tests = new SupabaseWordListTestRepository(client, NullLogger<SupabaseWordListTestRepository>.Instance, auth);
        // The test records 4 items with 3 correct, and 75 equals 3 of 4 as a percentage. The
        // history read back reports 3 correct of 4.
        await tests.SaveAsync(bookId, 4, 3, 75, durationMs: null, sectionIndex: 1, sessionId: null, detailsJson: null, default);
        var test = Assert.Single(await tests.GetHistoryAsync(auth.CurrentUserId, bookId, default));
        Assert.Equal((3, 4), (test.ItemsCorrect, test.ItemsTotal));
    }

    [Fact]
    public async Task LocalMirrorSavesABookAndReadsItBack()
    {
        var mirror = NewMirror();
        // The Chinese title and the tag list exercise non-ASCII text and a list column in the
        // SQLite round trip.
        var book = new Book
        {
            Id = Guid.NewGuid(), FamilyId = Guid.NewGuid(), Title = "我爱读书", Author = "Li Ming",
            SubjectTags = ["school", "cats"], Status = BookStatus.Published, ContentType = BookContentType.Story,
            ReadingGrade = 3, AddedAt = DateTimeOffset.UtcNow.AddDays(-1), UpdatedAt = DateTimeOffset.UtcNow, Version = 4,
        };

        // Replaces whatever the mirror holds for this family with exactly this one book.
        await mirror.ReplaceFamilyBooksAsync(book.FamilyId, [book]);

        var back = (await mirror.GetBookAsync(book.Id))!;
        Assert.Equal((book.Title, book.Author, book.Status, book.ContentType, book.ReadingGrade, book.Version),
            (back.Title, back.Author, back.Status, back.ContentType, back.ReadingGrade, back.Version));
        // The tags compare as a sequence, so their order must survive the round trip.
        Assert.Equal(book.SubjectTags, back.SubjectTags);
        // Compared within one millisecond, so a stored timestamp that loses sub-millisecond ticks
        // still matches.
        Assert.Equal(book.AddedAt, back.AddedAt, TimeSpan.FromMilliseconds(1));
        // The family listing must return this one book and no other.
        Assert.Equal(book.Id, Assert.Single(await mirror.GetFamilyBooksAsync(book.FamilyId)).Id);
    }

    [Fact]
    public async Task ImportedPdfBecomesADraftBookWithItsPageTextsAndPictures()
    {
        string[] texts = ["The cat sat on the mat.", "The dog ran to the park."];
        var pdf = Path.Combine(Directory.CreateTempSubdirectory("almebex-import-").FullName, "cats.pdf");
        // The nested usings dispose the PDF document, and so finish the file, before the import
        // further down reads it.
        using (var file = File.Create(pdf))
        using (var document = SKDocument.CreatePdf(file))
        using (var font = new SKFont(SKTypeface.Default, 24))
        using (var ink = new SKPaint { Color = SKColors.Black })
        using (var picture = new SKBitmap(64, 64))
        {
            // Fills the 64×64 bitmap with one solid colour so it makes a picture on the page.
            picture.Erase(SKColors.OrangeRed);
            for (var i = 0; i < texts.Length; i++)
            {
                var canvas = document.BeginPage(400, 300);
                canvas.DrawText(texts[i], 40, 100, font, ink);
                // Only the first page gets the picture, which is why page 2 is expected to have no
                // image blob.
                if (i == 0) canvas.DrawBitmap(picture, 40, 150);
                document.EndPage();
            }
        }

        // Wired as AppServices wires it.
        var (client, auth, connectivity) = await SignUpAsync();
        using var gate = new RealtimeConnectionGate(client, connectivity, NullLogger<RealtimeConnectionGate>.Instance);
        var blobs = new SupabaseBlobStorage(client, NullLogger<SupabaseBlobStorage>.Instance);
        // The cloud book repository is wrapped by the caching repository over a fresh empty
        // mirror.
        var books = new CachedBookRepository(new SupabaseBookRepository(client, auth, blobs, gate, NullLogger<SupabaseBookRepository>.Instance),
            NewMirror(), connectivity, auth, NullLogger<CachedBookRepository>.Instance);
        var pages = new SupabasePageRepository(client, auth, gate, NullLogger<SupabasePageRepository>.Instance);
        var options = new CloudBackendOptions();
        var edge = new EdgeFunctionClient(client, options, NullLogger<EdgeFunctionClient>.Instance);
        // The import pipeline extracts pages with PdfPig, falling back to Tesseract OCR through
        // the router, then stores the book, pages and blobs, with enrichment and LLM text over the
        // edge-function client and offline pinyin.
        IBookImportService import = new BookImportService(
            new PdfPigImportService(new OcrRouter([new TesseractOcrService(NullLogger<TesseractOcrService>.Instance)]),
                NullLogger<PdfPigImportService>.Instance),
            books, pages, blobs, auth, new EnrichmentService(edge), new EdgeFunctionLlmTextService(edge, options),
            new OfflinePinyinService(), new VelbelorTelemetry(NullLogger<VelbelorTelemetry>.Instance), NullLogger<BookImportService>.Instance);

        // As the library imports: the title the parent typed and the language picked.
        var outcome = await import.ImportAsync(pdf, new BookImportOptions { Title = "Cats and Dogs", LanguageCode = "en" });

        // Reads back through the caching repository, the same one the import wrote through.
        var book = (await books.GetByIdAsync(outcome.BookId))!;
        // The import leaves the book as a draft holding both pages under the signed-in family,
        // with the typed title rather than anything taken from the file.
        Assert.Equal(("Cats and Dogs", BookStatus.Draft, 2, auth.Uid!.Value), (book.Title, book.Status, book.PageCount, book.FamilyId));
        var stored = await pages.GetForBookAsync(outcome.BookId);
        // Page numbers start at 1 and follow the PDF's page order.
        Assert.Equal([1, 2], stored.Select(p => p.PageNumber));
        // The texts are trimmed because extraction may add whitespace around the drawn line. Both
        // the reference text and the original OCR text must match the drawn text.
        Assert.Equal(texts, stored.Select(p => p.ReferenceText?.Trim()));
        Assert.Equal(texts, stored.Select(p => p.OriginalOcrText?.Trim()));
        // The first page's picture was uploaded, and its stored blob path resolves to an existing
        // blob.
        Assert.True(await blobs.ExistsAsync(stored[0].ImageBlobPath!, CancellationToken.None));
        Assert.Null(stored[1].ImageBlobPath);
    }
}
