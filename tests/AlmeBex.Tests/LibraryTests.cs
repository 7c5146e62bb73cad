/*
 * Integration tests for the library: PDF import with OCR, deleting and restoring books through the
 * library history, edit requests from a member to a parent, teacher assignments, deep-link
 * parsing, the editor store's sync with the cloud and the cloud book editor's page handling. Some
 * tests wire repositories by hand over each account's client through SignUpAsync, while others
 * build the whole app with AppServices.Build and take services from its container. The editor
 * tests poll with short delays until the editor has filled its pages or saved its last book. The
 * OCR, deep-link and HSK grading tests sign in no account.
 */
using AlmeBex.Cloud;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Connectivity;
using AlmeBex.Core.CloudBackend.Data.Blob;
using AlmeBex.Core.CloudBackend.Data.History;
using AlmeBex.Core.CloudBackend.Data.LocalMirror;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Data;
using AlmeBex.Core.Navigation;
using AlmeBex.Core.Teaching;
using AlmeBex.Services;
using AlmeBex.Services.Desktop;
using AlmeBex.ViewModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using SkiaSharp;
using Xunit;

namespace AlmeBex.Tests;

/// <summary>The library, the book editor, edit requests, assignments and links. Needs the local cloud database.</summary>
public class LibraryTests
{
    /// <summary>One signed-up account and the repositories the app wires over its client.</summary>
    private sealed record Account(string Email, SupabaseAuthService Auth, IBookRepository Books, IPageRepository Pages,
        Supabase.Client Client, RealtimeConnectionGate Gate);

    /// <summary>An account signs up with its mailed code; with a family name it makes that family.</summary>
    private static async Task<Account> SignUpAsync(string? familyName)
    {
        var (client, auth, connectivity, email) = await TestAccounts.SignUpAsync(familyName);
        var gate = new RealtimeConnectionGate(client, connectivity, NullLogger<RealtimeConnectionGate>.Instance);
        // Each account gets its own SQLite mirror file in a new temporary folder, so accounts
        // never share cached books.
        var mirrorFile = Path.Combine(Directory.CreateTempSubdirectory("almebex-mirror-").FullName, "mirror.db");
        var mirror = new LocalMirror(new ServiceCollection()
            .AddDbContextFactory<AlmeBexLocalDbContext>(o => o.UseSqlite($"Data Source={mirrorFile}"))
            .BuildServiceProvider().GetRequiredService<IDbContextFactory<AlmeBexLocalDbContext>>(), NullLogger<LocalMirror>.Instance);
        // Books go through the cached repository, which wraps the Supabase one and the mirror;
        // pages go straight to Supabase.
        var books = new CachedBookRepository(new SupabaseBookRepository(client, auth,
                new SupabaseBlobStorage(client, NullLogger<SupabaseBlobStorage>.Instance), gate, NullLogger<SupabaseBookRepository>.Instance),
            mirror, connectivity, auth, NullLogger<CachedBookRepository>.Instance);
        return new Account(email, auth, books, new SupabasePageRepository(client, auth, gate, NullLogger<SupabasePageRepository>.Instance),
            client, gate);
    }

    [Fact]
    public async Task JpegScannedPdfPageKeepsItsPictureAndIsReadByOcr()
    {
        // A scan: printed text photographed into a JPEG, the JPEG placed on a PDF page as it is.
        using var bitmap = new SKBitmap(900, 200);
        // A white 900 by 200 canvas with black 56-point text gives OCR clear printed words to
        // read.
        using (var canvas = new SKCanvas(bitmap))
        using (var font = new SKFont(SKTypeface.Default, 56))
        using (var ink = new SKPaint { Color = SKColors.Black })
        {
            canvas.Clear(SKColors.White);
            canvas.DrawText("The cat sat on the mat", 40, 120, font, ink);
        }
        using var jpeg = bitmap.Encode(SKEncodedImageFormat.Jpeg, 90);
        var pdf = Path.Combine(Directory.CreateTempSubdirectory("almebex-scan-").FullName, "scan.pdf");
        using (var file = File.Create(pdf))
        using (var document = SKDocument.CreatePdf(file))
        using (var image = SKImage.FromEncodedData(jpeg))
        {
            // The page has the bitmap's 900 by 200 size and holds only an image, so the importer
            // finds no text to extract.
            document.BeginPage(900, 200).DrawImage(image, 0, 0);
            document.EndPage();
        }

        // The OCR router is given a single engine, Tesseract.
        var import = new PdfPigImportService(new OcrRouter([new TesseractOcrService(NullLogger<TesseractOcrService>.Instance)]),
            NullLogger<PdfPigImportService>.Instance);
        var page = Assert.Single((await import.ImportAsync(pdf, CancellationToken.None, "en")).Pages);

        // FF D8 is the JPEG start-of-image marker, so the page's image is still JPEG data.
        Assert.Equal([0xFF, 0xD8], page.ImageData![..2]);
        // The PDF holds no text, so the page text comes from OCR and is marked "ocr".
        Assert.Equal("ocr", page.TextSource);
        // Only this substring is required; the first word is not checked.
        Assert.Contains("cat sat on the mat", page.ExtractedText);
    }

    [Fact]
    public async Task ParentRestoresADeletedBookWithItsPagesAndApprovesAMembersSuggestion()
    {
        var parent = await SignUpAsync("Library family");
        var member = await SignUpAsync(null);
        // The parent's join code makes the second account a Member of the parent's family.
        await member.Auth.JoinFamilyAsync(await parent.Auth.GenerateJoinCodeAsync(UserRole.Member), "Kim");

        // The member adds a book with two pages; the parent deletes it, then restores the library to before that.
        var bookId = await member.Books.CreateDraftAsync(new NewBookDraft(parent.Auth.Uid!.Value, member.Auth.CurrentUserId!.Value, "Cats"));
        // Page numbers start at 1, and each page names a blob path.
        await member.Pages.CreateAsync(bookId, 1, "The cat sat.", "book-pages/p1.png");
        await member.Pages.CreateAsync(bookId, 2, "The cat ran.", "book-pages/p2.png");
        // The parent's delete is the change that the restore below undoes.
        await parent.Books.DeleteAsync(bookId);
        var history = new SupabaseLibraryHistoryService(parent.Client);
        // Entry 0 of the history is taken as the newest restore point, which is the delete;
        // restoring to it brings the book back.
        await history.RestoreAsync((await history.GetHistoryAsync())[0].RestorePoint);

        // DeletedAt is null again, so the book is live, and its pages return in page order.
        Assert.Null((await parent.Books.GetByIdAsync(bookId))!.DeletedAt);
        Assert.Equal(["The cat sat.", "The cat ran."], (await parent.Pages.GetForBookAsync(bookId)).Select(p => p.ReferenceText));

        // The member (not a manager) suggests a title: it waits in the parent's inbox, and approval writes it.
        IBookEditRequestRepository Requests(Account a) => new SupabaseBookEditRequestRepository(a.Client, a.Auth, a.Gate, a.Books,
            NullLogger<SupabaseBookEditRequestRepository>.Instance);
        Assert.Equal(UserRole.Member, member.Auth.CurrentRole);
        // The edit is a JSON object of the book fields to change, here only Title, and the last
        // argument is the reason.
        await Requests(member).SubmitAsync(bookId, """{"Title":"Black Cats"}""", "the cover says so");
        // Until it is decided, the member's inbox lists it as theirs, still open to withdrawal.
        TestAccounts.ActAsUiThread();
        // The inbox is built over the member's repositories, so Mine lists the member's own
        // requests.
        var inbox = new EditRequestInboxViewModel(new SupabasePageEditRequestRepository(member.Client, member.Auth, member.Gate,
            NullLogger<SupabasePageEditRequestRepository>.Instance), Requests(member), NullLogger<EditRequestInboxViewModel>.Instance);
        await inbox.LoadAsync();
        Assert.True(Assert.Single(inbox.Mine).IsPending);
        // The parent's review list holds exactly this one request.
        var request = Assert.Single(await Requests(parent).GetForReviewAsync());
        await Requests(parent).ApproveAsync(request.Id, "thanks");
        Assert.Equal("Black Cats", (await parent.Books.GetByIdAsync(bookId))!.Title);
    }

    [Fact]
    public async Task BookImportedAndDeletedWithinTheHourIsRestoredWithItsPages()
    {
        using var host = AppServices.Build();
        var services = host.Services;
        // This signs in the container's own auth service and client, so every service taken below
        // acts as this parent.
        await TestAccounts.ConfirmAsync(services.GetRequiredService<IAuthService>(), services.GetRequiredService<Supabase.Client>(), "Undo family");
        string[] texts = ["The frog sat.", "The frog swam."];
        // The two texts are expected back as the book's two pages after the restore.
        var pdf = TestAccounts.TextPdf(texts);

        // The same parent imports the book and deletes it minutes later: the delete is the newest restore point.
        var book = await services.GetRequiredService<IBookImportService>().ImportAsync(pdf, new BookImportOptions { Title = "Frogs", LanguageCode = "en" });
        var books = services.GetRequiredService<IBookRepository>();
        await books.DeleteAsync(book.BookId);
        var history = services.GetRequiredService<ILibraryHistoryService>();
        var point = (await history.GetHistoryAsync())[0].RestorePoint;
        // PlanRestoreAsync previews the restore; it must give exactly one entry, and that entry
        // has changes to restore.
        Assert.True(Assert.Single(await history.PlanRestoreAsync(point)).HasRestorableChanges);
        await history.RestoreAsync(point);

        Assert.Null((await books.GetByIdAsync(book.BookId))!.DeletedAt);
        // The imported text is trimmed before the comparison, which checks only the words.
        Assert.Equal(texts, (await services.GetRequiredService<IPageRepository>().GetForBookAsync(book.BookId)).Select(p => p.ReferenceText?.Trim()));
    }

    [Fact]
    public async Task AssignmentSetForAStudentLandsUnderTheStudentWhoStartsAndTicksIt()
    {
        var teacher = await SignUpAsync("Teacher's family");
        var student = await SignUpAsync("Student's family");
        var studentId = student.Auth.CurrentUserId!.Value;
        // The student grants the teacher access to the student's own reader, using the teacher's
        // e-mail.
        await new SupabaseReaderAccessGrantRepository(student.Client, student.Auth, student.Gate,
            NullLogger<SupabaseReaderAccessGrantRepository>.Instance).InviteTeacherAsync(studentId, teacher.Email);
        // The book is filed under the student's family.
        var bookId = await student.Books.CreateDraftAsync(new NewBookDraft(student.Auth.Uid!.Value, studentId, "Pets"));

        // The teacher sets it for the granted reader the assignments page offers.
        var reader = Assert.Single(await new SupabaseReaderAccessGrantRepository(teacher.Client, teacher.Auth, teacher.Gate,
            NullLogger<SupabaseReaderAccessGrantRepository>.Instance).ListMyGrantedReadersAsync());
        var set = new SupabaseAssignmentRepository(teacher.Client, teacher.Auth, teacher.Gate, NullLogger<SupabaseAssignmentRepository>.Instance);
        // An EchoReading assignment with TargetCount 2 is set for the reader id that the grant
        // list returned.
        await set.CreateAsync(new NewAssignment(reader.ReaderId, AssignmentKind.EchoReading, bookId, TargetCount: 2));

        var mine = new SupabaseAssignmentRepository(student.Client, student.Auth, student.Gate, NullLogger<SupabaseAssignmentRepository>.Instance);
        var today = DateOnly.FromDateTime(DateTime.Today);
        // The row is built for today, and the tuple checks the labels the page shows: EchoReading
        // reads as "Read aloud" and progress as "0 of 2 done".
        var row = new AssignmentsViewModel.AssignmentRow(Assert.Single(await mine.ListForReaderAsync(studentId)), today);
        Assert.Equal((studentId, bookId, "Read aloud", "0 of 2 done", true, true, "Mark done"),
            (row.Model.ReaderId, row.Model.BookId, row.Title, row.Progress, row.CanStart, row.CanTick, row.TickLabel));

        await mine.MarkDoneAsync(row.Model.Id);
        // After MarkDoneAsync a newly built row reports IsDone, can no longer be started and shows
        // a different tick label.
        var done = new AssignmentsViewModel.AssignmentRow(Assert.Single(await mine.ListForReaderAsync(studentId)), today);
        Assert.Equal((true, false, "Not done yet"), (done.IsDone, done.CanStart, done.TickLabel));
    }

    [Fact]
    public void DeepLinksParseUnderEveryHostAndAShortBookLinkIsNoLink()
    {
        var book = Guid.NewGuid();
        // The host picks the target: "inbox" needs no path, and a query on it is accepted.
        Assert.Equal(DeepLinkTarget.Inbox, DeepLinkParser.Parse(new Uri("almebex://inbox?id=7"))!.Target);
        var read = DeepLinkParser.Parse(new Uri($"almebex://book/read/{book}?section=2"))!;
        // Under the host "book", read plus a book id maps to AssignmentOverview, and the query
        // becomes a parameter, here section "2".
        Assert.Equal((DeepLinkTarget.AssignmentOverview, "2"), (read.Target, read.Parameters["section"]));
        // The "app" host with spell and an id reaches the same target.
        Assert.Equal(DeepLinkTarget.AssignmentOverview, DeepLinkParser.Parse(new Uri($"almebex://app/spell/{book}"))!.Target);
        // Without the id segment the link is rejected with null.
        Assert.Null(DeepLinkParser.Parse(new Uri("almebex://book/read")));
        // An unknown action, draw, also gives null, and so does an https link.
        Assert.Null(DeepLinkParser.Parse(new Uri($"almebex://book/draw/{book}")));
        Assert.Null(DeepLinkParser.Parse(new Uri("https://inbox")));
    }

    [Fact]
    public async Task EditorMadeSpellingListReachesTheCloudWithItsContentType()
    {
        var parent = await SignUpAsync("Editor family");
        var file = Path.Combine(Directory.CreateTempSubdirectory("almebex-editor-").FullName, "editor.db");
        // This is the editor's local store in its own SQLite file; EnsureCreated builds its
        // tables.
        using var db = new EditorStore(new DbContextOptionsBuilder<EditorStore>().UseSqlite($"Data Source={file}").Options);
        db.Database.EnsureCreated();
        var list = new Book { Id = Guid.NewGuid(), Title = "New spelling list", ContentType = BookContentType.SpellingList, Status = BookStatus.Draft };
        var cloud = new EditorCloudSync(db, parent.Books, parent.Pages, parent.Auth, () => list.Id);

        // As the editor makes a new list: the book goes in its store, then a full sync sends it.
        db.Books.Add(list);
        await db.SaveChangesAsync();
        // A full sync pushes the locally added book with its SpellingList content type.
        await cloud.SyncAsync(forceFull: true);
        Assert.Equal(BookContentType.SpellingList, (await parent.Books.GetByIdAsync(list.Id))!.ContentType);

        // Choosing "Vocabulary list" for a textbook makes it a word list.
        var textbook = await parent.Books.CreateDraftAsync(new NewBookDraft(parent.Auth.Uid!.Value, parent.Auth.CurrentUserId!.Value, "Lesson 1"));
        // The pull brings the textbook made in the cloud into the local store, where FindAsync
        // then finds it.
        await cloud.PullBooksAsync();
        (await db.Books.FindAsync(textbook))!.ContentType = BookContentType.List;
        await db.SaveChangesAsync();
        // A normal sync, not a forced full one, is enough to push the changed content type.
        await cloud.SyncAsync();
        // List is expected to count as list-like in the cloud copy.
        Assert.True((await parent.Books.GetByIdAsync(textbook))!.IsListLike);
    }

    [Fact]
    public async Task EditorOpenedWithNoBookResumesTheBookLastEdited()
    {
        using var host = AppServices.Build();
        var services = host.Services;
        var auth = services.GetRequiredService<IAuthService>();
        await TestAccounts.ConfirmAsync(auth, services.GetRequiredService<Supabase.Client>(), "Resume family");
        var family = (await auth.GetFamilyIdAsync())!.Value;
        // Two drafts in this family give the editor more than one book.
        foreach (var title in new[] { "First", "Second" })
            await services.GetRequiredService<IBookRepository>().CreateDraftAsync(new NewBookDraft(family, auth.CurrentUserId!.Value, title));
        TestAccounts.ActAsUiThread();

        // The editor is left on a book other than the one it opens first.
        var editor = services.GetRequiredService<CloudBookEditorViewModel>();
        await editor.LoadFromNavigationAsync(null);
        var last = editor.Books[^1];
        editor.SelectedBook = last;
        // The last-book setting is polled up to 100 times every 50 ms, five seconds in all, until
        // it holds the chosen id.
        for (var i = 0; i < 100 && services.GetRequiredService<IEditorLastBookSettings>().LastBookId != last.Id; i++)
            await Task.Delay(50);

        // Coming back with no book named, as the page's arrival does.
        var resumed = services.GetRequiredService<CloudBookEditorViewModel>();
        // A second editor is taken from the container; given no book, it must load the active
        // session.
        Assert.True(resumed.ShouldLoadFromActiveSession(null));
        await resumed.LoadActiveSessionAsync();
        // The session restores the book that was left selected, not the first one.
        Assert.Equal(last.Id, resumed.SelectedBook?.Id);
    }

    /// <summary>The app signed in to a new family whose book of the given pages is open in the editor; the device setting names a file.</summary>
    private static async Task<(IHost Host, CloudBookEditorViewModel Editor, IPageRepository Pages, Guid BookId)> EditorAsync(
        string family, string device, string file, params string[] texts)
    {
        // A double underscore is how environment variables write the ":" of a configuration key.
        // The variable is set only around AppServices.Build and cleared straight after, so it
        // affects this host and no later one.
        Environment.SetEnvironmentVariable(device, file);
        var host = AppServices.Build();
        Environment.SetEnvironmentVariable(device, null);
        var auth = host.Services.GetRequiredService<IAuthService>();
        await TestAccounts.ConfirmAsync(auth, host.Services.GetRequiredService<Supabase.Client>(), family);
        var bookId = await host.Services.GetRequiredService<IBookRepository>().CreateDraftAsync(
            new NewBookDraft((await auth.GetFamilyIdAsync())!.Value, auth.CurrentUserId!.Value, "Pets"));
        var pages = host.Services.GetRequiredService<IPageRepository>();
        // Pages are numbered from 1 in text order and have no image.
        for (var i = 0; i < texts.Length; i++) await pages.CreateAsync(bookId, i + 1, texts[i], null);
        TestAccounts.ActAsUiThread();
        var editor = host.Services.GetRequiredService<CloudBookEditorViewModel>();
        await editor.LoadFromNavigationAsync(bookId);
        // This waits up to five seconds for the editor's Pages to reach the number of texts.
        for (var i = 0; i < 100 && editor.Pages.Count < texts.Length; i++) await Task.Delay(50);
        return (host, editor, pages, bookId);
    }

    [Fact]
    public async Task EditorPagesAddedMovedAndDeletedKeepTheBooksPageOrder()
    {
        var photo = Path.Combine(Directory.CreateTempSubdirectory("almebex-page-").FullName, "page.png");
        using (var bitmap = new SKBitmap(200, 100))
        {
            // A plain white PNG is enough, since the test only checks that the new page has an
            // image path.
            bitmap.Erase(SKColors.White);
            await File.WriteAllBytesAsync(photo, bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        }
        // The file picker is pointed at the PNG through the device setting.
        var (host, editor, pages, bookId) = await EditorAsync("Page order family", "AlmeBex__Devices__PickFiles__0", photo, "One", "Two");
        using var _ = host;

        // A page from a file goes last, is moved first, then "One" is deleted once confirmed.
        await editor.AddPageFromFileCommand.ExecuteAsync(null);
        await editor.MovePageFirstCommand.ExecuteAsync(null);
        // This only opens the confirmation dialog; nothing is removed until ConfirmDeletePage
        // runs.
        editor.RequestDeletePageCommand.Execute(editor.Pages.Single(p => p.ReferenceText == "One"));
        Assert.True(editor.ShowDeletePageDialog);
        await editor.ConfirmDeletePageCommand.ExecuteAsync(null);

        var stored = (await pages.GetForBookAsync(bookId)).OrderBy(p => p.PageNumber).ToList();
        // The numbers close the gap: the picture page is 1 with a blob path, and Two, which was 3,
        // is now 2 without one.
        Assert.Equal([(1, true), (2, false)], stored.Select(p => (p.PageNumber, p.ImageBlobPath is not null)));
        Assert.Equal("Two", stored[1].ReferenceText);
        // The editor's list matches the stored pages id for id, in page order.
        Assert.Equal(stored.Select(p => p.Id), editor.Pages.Select(p => p.PageId));
    }

    [Fact]
    public async Task PdfImportedIntoAnOpenBookLandsAfterTheChosenPage()
    {
        var (host, editor, pages, bookId) = await EditorAsync("PDF import family", "AlmeBex__Devices__PickFiles__0",
            TestAccounts.TextPdf("The frog sat."), "One", "Two");
        using var _ = host;

        // The page that InsertAfter places after is the first page, One.
        editor.SelectedPage = editor.Pages[0];
        // The import takes two steps: this command takes the PDF, then a placement is chosen and
        // confirmed.
        await editor.ImportPdfCommand.ExecuteAsync(null);
        editor.SelectedImportPlacement = editor.ImportPlacements.Single(p => p.Placement == CloudBookEditorViewModel.PagePlacement.InsertAfter);
        await editor.ConfirmImportOptionsCommand.ExecuteAsync(null);

        // The imported page lands between One and Two, which moves down to 3.
        Assert.Equal(["One", "The frog sat.", "Two"],
            (await pages.GetForBookAsync(bookId)).OrderBy(p => p.PageNumber).Select(p => p.ReferenceText?.Trim()));
    }

    [Fact]
    public void BookDialogGradesCharactersByTheirShippedHskBands()
    {
        using var host = AppServices.Build();
        TestAccounts.ActAsUiThread();
        var editor = host.Services.GetRequiredService<CloudBookEditorViewModel>();
        // This opens the suggest-book dialog, so SuggestBook exists to be graded.
        editor.OpenSuggestBookEditCommand.Execute(null);

        // The helper sets the dialog's characters, runs the grade command and reads back the grade
        // it wrote.
        string Grade(string chars)
        {
            editor.SuggestBook.Chars = chars;
            editor.CalculateGradeCommand.Execute(null);
            return editor.SuggestBook.Grade!;
        }

        // Each set of four characters gets one grade from the shipped table: "1" for these and "7"
        // for the next.
        Assert.Equal("1", Grade("爱八爸吧"));
        Assert.Equal("7", Grade("丁丐乞乓"));
    }
}
