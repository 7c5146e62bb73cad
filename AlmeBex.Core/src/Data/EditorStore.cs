using Microsoft.EntityFrameworkCore;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.Data;

/// <summary>
/// The book editor's store on the device (SQLite): the books the account can edit, with the
/// editor's own fields, and the open book's pages. Saved changes are remembered until a sync has
/// sent them to the cloud.
/// </summary>
public class EditorStore : DbContext
{
    public EditorStore(DbContextOptions<EditorStore> options) : base(options) { }

    public DbSet<BookPage> BookPages => Set<BookPage>();
    public DbSet<Book> Books => Set<Book>();

    /// <summary>Pages saved here since the last sync.</summary>
    public HashSet<Guid> ChangedPageIds { get; } = [];

    /// <summary>Books saved here since the last sync.</summary>
    public HashSet<Guid> ChangedBookIds { get; } = [];

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<BookPage>(e =>
        {
            e.ToTable("BookPages");
            e.HasKey(p => p.Id);
            e.HasIndex(p => p.BookId);
        });
        modelBuilder.Entity<Book>(e =>
        {
            e.ToTable("Books");
            e.HasKey(b => b.Id);
            e.Property(b => b.Category);
            e.Property(b => b.Tag);
            e.Property(b => b.Grade);
            e.Property(b => b.Year);
            e.Property(b => b.CollectableChars);
            e.Property(b => b.Chars);
            e.Property(b => b.IsCasual);
            e.Property(b => b.IsSystem);
            e.Property(b => b.ChinesePinyin);
            e.Property(b => b.PageNumberOfCover);
        });
    }

    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        NoteChanges();
        return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
    }

    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        NoteChanges();
        return base.SaveChanges(acceptAllChangesOnSuccess);
    }

    private void NoteChanges()
    {
        ChangeTracker.DetectChanges();
        foreach (var entry in ChangeTracker.Entries())
        {
            if (entry.State is not (EntityState.Added or EntityState.Modified)) continue;
            if (entry.Entity is BookPage page) ChangedPageIds.Add(page.Id);
            else if (entry.Entity is Book book) ChangedBookIds.Add(book.Id);
        }
    }

    /// <summary>Saves rows copied from the cloud without marking them to be sent back.</summary>
    public async Task SaveFromCloudAsync(CancellationToken ct = default) =>
        await base.SaveChangesAsync(true, ct);
}
