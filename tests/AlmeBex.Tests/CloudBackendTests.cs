using System.Text.RegularExpressions;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Connectivity;
using AlmeBex.Core.CloudBackend.Data.Blob;
using AlmeBex.Core.CloudBackend.Data.LocalMirror;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Security;
using AlmeBex.Core.Teaching;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace AlmeBex.Tests;

/// <summary>Needs the local cloud database that .ci/db starts.</summary>
public class CloudBackendTests
{
    private const string Database = "Host=127.0.0.1;Port=5432;Database=almebex;Username=almebex;Password=almebex";

    private sealed class Secrets : ISecretStore
    {
        private readonly Dictionary<string, string> _values = [];
        public string? Get(string key) => _values.GetValueOrDefault(key);
        public void Set(string key, string value) => _values[key] = value;
        public void Remove(string key) => _values.Remove(key);
    }

    [Fact]
    public async Task BookIsDraftedFoundPublishedAndAssignedInTheCloudDatabase()
    {
        var client = new Supabase.Client(Database, options: new Supabase.SupabaseOptions
        {
            MailFolder = Directory.CreateTempSubdirectory("almebex-mail-").FullName,
            StorageRoot = Directory.CreateTempSubdirectory("almebex-storage-").FullName,
        });
        var connectivity = new DefaultConnectivity(NullLogger<DefaultConnectivity>.Instance);
        var auth = new SupabaseAuthService(client, new SupabaseSessionPersistence(new Secrets()), connectivity,
            NullLogger<SupabaseAuthService>.Instance);
        var email = $"parent-{Guid.NewGuid():N}@example.test";
        await auth.SignUpWithPasswordAsync(email, "correct horse");
        var mail = await File.ReadAllTextAsync(Path.Combine(client.Auth.MailFolder, email + ".txt"));
        await auth.VerifySignUpCodeAsync(email, Regex.Match(mail, @"code is (\d+)").Groups[1].Value);
        await auth.CreateFamilyAsync("Test family", "Parent", seatsAllocated: 2);
        var (family, me) = (auth.Uid!.Value, auth.CurrentUserId!.Value);

        using var gate = new RealtimeConnectionGate(client, connectivity, NullLogger<RealtimeConnectionGate>.Instance);
        var books = new SupabaseBookRepository(client, auth, new SupabaseBlobStorage(client, NullLogger<SupabaseBlobStorage>.Instance),
            gate, NullLogger<SupabaseBookRepository>.Instance);
        var (contentHash, coverHash) = (Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"));
        var bookId = await books.CreateDraftAsync(new NewBookDraft(family, me, "The Cat", ContentHash: contentHash, CoverPHash: coverHash));

        Assert.Equal(new DuplicateCheckResult(true, true), await books.CheckDuplicateAsync(contentHash, coverHash));
        Assert.Equal(BookStatus.Draft, (await books.GetByIdAsync(bookId))!.Status);
        await books.PublishAsync(bookId);
        var book = (await books.GetByIdAsync(bookId))!;
        Assert.Equal((BookStatus.Published, "The Cat", family, me), (book.Status, book.Title, book.FamilyId, book.AddedBy));
        Assert.NotNull(book.PublishedAt);

        var assignments = new SupabaseAssignmentRepository(client, auth, gate, NullLogger<SupabaseAssignmentRepository>.Instance);
        var assignmentId = await assignments.CreateAsync(new NewAssignment(me, AssignmentKind.EchoReading, bookId, TargetCount: 2));
        var assigned = Assert.Single(await assignments.ListForReaderAsync(me));
        Assert.Equal((assignmentId, bookId, "The Cat", AssignmentKind.EchoReading, 2, 2, "Parent", family),
            (assigned.Id, assigned.BookId, assigned.BookTitle, assigned.Kind, assigned.TargetCount, assigned.Remaining,
             assigned.AuthorName, assigned.FamilyId));
    }

    [Fact]
    public async Task LocalMirrorSavesABookAndReadsItBack()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory("almebex-mirror-").FullName, "mirror.db");
        var factory = new ServiceCollection()
            .AddDbContextFactory<AlmeBexLocalDbContext>(o => o.UseSqlite($"Data Source={file}"))
            .BuildServiceProvider().GetRequiredService<IDbContextFactory<AlmeBexLocalDbContext>>();
        var mirror = new LocalMirror(factory, NullLogger<LocalMirror>.Instance);
        var book = new Book
        {
            Id = Guid.NewGuid(), FamilyId = Guid.NewGuid(), Title = "我爱读书", Author = "Li Ming",
            SubjectTags = ["school", "cats"], Status = BookStatus.Published, ContentType = BookContentType.Story,
            ReadingGrade = 3, AddedAt = DateTimeOffset.UtcNow.AddDays(-1), UpdatedAt = DateTimeOffset.UtcNow, Version = 4,
        };

        await mirror.ReplaceFamilyBooksAsync(book.FamilyId, [book]);

        var back = (await mirror.GetBookAsync(book.Id))!;
        Assert.Equal((book.Title, book.Author, book.Status, book.ContentType, book.ReadingGrade, book.Version),
            (back.Title, back.Author, back.Status, back.ContentType, back.ReadingGrade, back.Version));
        Assert.Equal(book.SubjectTags, back.SubjectTags);
        Assert.Equal(book.AddedAt, back.AddedAt, TimeSpan.FromMilliseconds(1));
        Assert.Equal(book.Id, Assert.Single(await mirror.GetFamilyBooksAsync(book.FamilyId)).Id);
    }
}
