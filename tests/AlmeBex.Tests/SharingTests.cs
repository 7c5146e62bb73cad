/*
 * Tests sharing a book between accounts against the local database and the edge-function server.
 * Each account comes from SignUpAsync, which makes a fresh signed-up account with its own family
 * and wires its book and page repositories to one RealtimeConnectionGate. In the first test the
 * student grants the teacher access. The teacher then makes a one-page draft and shares it through
 * BookSharingService, aimed at the edge server. The test checks the student's copy and its page,
 * and that sharing with a reader who granted nothing fails. The second test checks that a grant
 * naming an unknown address throws and leaves no grant behind.
 */
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Configuration;
using AlmeBex.Core.CloudBackend.Connectivity;
using AlmeBex.Core.CloudBackend.Data.Blob;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Enrichment;
using AlmeBex.Core.CloudBackend.Models;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace AlmeBex.Tests;

/// <summary>A teacher shares a book with a student. Needs the local cloud database; starts the edge-function server.</summary>
[Collection(nameof(EdgeServer))]
public class SharingTests
{
    private sealed record Account(string Email, SupabaseAuthService Auth, Supabase.Client Client, IBookRepository Books, IPageRepository Pages, RealtimeConnectionGate Gate);

    /// <summary>An account signs up with its mailed code and makes its own family.</summary>
    private static async Task<Account> SignUpAsync(string familyName)
    {
        var (client, auth, connectivity, email) = await TestAccounts.SignUpAsync(familyName);
        // The gate is kept in the record so the grant repository built in the tests uses the same
        // one.
        var gate = new RealtimeConnectionGate(client, connectivity, NullLogger<RealtimeConnectionGate>.Instance);
        return new Account(email, auth, client, new SupabaseBookRepository(client, auth,
                new SupabaseBlobStorage(client, NullLogger<SupabaseBlobStorage>.Instance), gate, NullLogger<SupabaseBookRepository>.Instance),
            new SupabasePageRepository(client, auth, gate, NullLogger<SupabasePageRepository>.Instance), gate);
    }

    [Fact]
    public async Task ABookSharedWithAStudentWhoGrantedAccessIsInTheirLibraryAndAnotherReaderIsRefused()
    {
        var teacher = await SignUpAsync("Teacher's family");
        var student = await SignUpAsync("Student's family");
        var stranger = await SignUpAsync("Other family");
        var studentId = student.Auth.CurrentUserId!.Value;
        // The grant must come before sharing; the stranger never grants one, which is why the last
        // share fails.
        await new SupabaseReaderAccessGrantRepository(student.Client, student.Auth, student.Gate, NullLogger<SupabaseReaderAccessGrantRepository>.Instance).InviteTeacherAsync(studentId, teacher.Email);
        var bookId = await teacher.Books.CreateDraftAsync(new NewBookDraft(teacher.Auth.Uid!.Value, teacher.Auth.CurrentUserId!.Value, "Frogs"));
        await teacher.Pages.CreateAsync(bookId, 1, "The frog sat.", "book-pages/f1.png");

        // The library's Share with student, as the app wires it.
        var options = new CloudBackendOptions();
        // Points the edge-function client at the server started for this collection.
        options.Supabase.FunctionsUrl = await EdgeServer.UrlAsync();
        var sharing = new BookSharingService(new EdgeFunctionClient(teacher.Client, options, NullLogger<EdgeFunctionClient>.Instance),
            NullLogger<BookSharingService>.Instance);
        var shared = await sharing.ShareBookAsync(bookId, studentId, default);

        // Exactly one of the student's books must name the teacher's book as its source; that copy
        // has an id of its own.
        var copy = Assert.Single(await student.Books.GetForCurrentUserAsync(), b => b.SharedSourceBookId == bookId);
        // The share result's BookId must be the copy's id, not the source's.
        Assert.Equal((false, false, copy.Id, "Frogs"), (shared.IsFailed, shared.AlreadyShared, shared.BookId, copy.Title));
        Assert.Equal(["The frog sat."], (await student.Pages.GetForBookAsync(copy.Id)).Select(p => p.ReferenceText));
        Assert.True((await sharing.ShareBookAsync(bookId, stranger.Auth.CurrentUserId!.Value, default)).IsFailed);
    }

    [Fact]
    public async Task AGrantToAnAddressOfNoAccountIsRefused()
    {
        var student = await SignUpAsync("Student's family");
        var grants = new SupabaseReaderAccessGrantRepository(student.Client, student.Auth, student.Gate, NullLogger<SupabaseReaderAccessGrantRepository>.Instance);
        var studentId = student.Auth.CurrentUserId!.Value;

        // The address is random, so no account can match it; any exception type passes.
        await Assert.ThrowsAnyAsync<Exception>(() => grants.InviteTeacherAsync(studentId, $"nobody-{Guid.NewGuid():N}@example.test"));
        Assert.Empty(await grants.ListReaderTeachersAsync(studentId));
    }
}
