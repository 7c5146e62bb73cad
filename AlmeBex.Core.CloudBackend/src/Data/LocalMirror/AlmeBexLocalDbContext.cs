/*
 * Maps the offline mirror's entity classes onto SQLite tables through EF Core, with table names,
 * keys, indexes, column defaults and value conversions set in OnModelCreating.
 * ConfigureConventions makes every enum property persist as its name, and the two JSON expressions
 * turn a string array into one text column and back. SqliteValues binds the same forms when the
 * mirror stores write rows through plain SQL instead of EF. Timestamp columns default to the SQL
 * from DefaultNowSql, so rows inserted without a value get the database's UTC now. Users and Books
 * carry query filters, so EF LINQ queries over them skip soft-deleted rows unless
 * IgnoreQueryFilters is used.
 */
using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.LocalMirror;

/// <summary>
/// EF Core SQLite context for the on-device offline mirror. Separate from the server's context: it
/// hides soft-deleted users and books, and it adds the <see cref="Translation"/> table and the
/// <see cref="SyncQueueEntry"/> table (the offline-mutation queue).
/// </summary>
public partial class AlmeBexLocalDbContext : DbContext
{
    /// <summary>
    /// Starts as the system clock and is only replaced through the BusyRetryClock setter, which
    /// refuses null, so the field never holds null.
    /// </summary>
    private TimeProvider _busyRetryClock = TimeProvider.System;

    /// <summary>
    /// The provider and connection come from these options, since OnConfiguring adds none of its
    /// own beyond the base call.
    /// </summary>
    public AlmeBexLocalDbContext(DbContextOptions<AlmeBexLocalDbContext> options) : base(options) { }

    public AlmeBexLocalDbContext() { }

    /// <summary>The clock used for the busy-retry backoff. A null clock is rejected.</summary>
    internal TimeProvider BusyRetryClock
    {
        set
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));
            _busyRetryClock = value;
        }
    }

    /// <summary>
    /// Debug.WriteLine is marked Conditional("DEBUG"), so these calls drop out of builds without
    /// the DEBUG symbol; every line starts with the class name in brackets.
    /// </summary>
    private void Log(string message)
    {
        System.Diagnostics.Debug.WriteLine($"[{nameof(AlmeBexLocalDbContext)}] {message}");
    }

    /// <summary>
    /// For n = 2 the line reads "[AlmeBexLocalDbContext] SQLite busy, retry 2: " followed by the
    /// exception message.
    /// </summary>
    private void LogBusyRetry(int n, SqliteException ex)
    {
        Log($"SQLite busy, retry {n}: {ex.Message}");
    }

    // Value conversions for string arrays, stored as JSON text.
    private static readonly Expression<Func<string[], string>> StringArrayToJson =
        arr => JsonSerializer.Serialize(arr, (JsonSerializerOptions?)null);
    /// <summary>
    /// Kept as expression trees because HasConversion takes expressions EF can compile. Round trip:
    /// an array of "a" and "b" becomes the text ["a","b"] and back, while the stored JSON text null
    /// deserializes to null and the ?? turns it into an empty array.
    /// </summary>
    private static readonly Expression<Func<string, string[]>> StringArrayFromJson =
        json => JsonSerializer.Deserialize<string[]>(json, (JsonSerializerOptions?)null) ?? Array.Empty<string>();

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        base.OnConfiguring(optionsBuilder);
    }

    /// <summary>
    /// Expression-bodied, so each access calls Set&lt;T&gt;(); Translations and SyncQueue are the
    /// two sets whose entity classes sit in this mirror namespace rather than in Models.
    /// </summary>
    public DbSet<Family> Families => Set<Family>();
    public DbSet<User> Users => Set<User>();
    public DbSet<FamilySettings> FamilySettings => Set<FamilySettings>();
    public DbSet<Book> Books => Set<Book>();
    public DbSet<BookVisibilityEntry> BookVisibility => Set<BookVisibilityEntry>();
    public DbSet<Page> Pages => Set<Page>();
    public DbSet<Translation> Translations => Set<Translation>();
    public DbSet<ReadingSession> ReadingSessions => Set<ReadingSession>();
    public DbSet<Analysis> Analyses => Set<Analysis>();
    public DbSet<PageEditRequest> PageEditRequests => Set<PageEditRequest>();
    public DbSet<BookEditRequest> BookEditRequests => Set<BookEditRequest>();
    public DbSet<Badge> Badges => Set<Badge>();
    public DbSet<DeviceToken> DeviceTokens => Set<DeviceToken>();
    public DbSet<Notification> Notifications => Set<Notification>();
    public DbSet<SyncQueueEntry> SyncQueue => Set<SyncQueueEntry>();

    /// <summary>
    /// SQL for "now" in the text form the provider reads back as a DateTimeOffset (UTC, with offset).
    /// </summary>
    private static string DefaultNowSql() => "strftime('%Y-%m-%d %H:%M:%f+00:00', 'now')";

    /// <summary>
    /// Every enum is stored by name, the form <see cref="SqliteValues"/> binds for the plain SQL writes.
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        // Covers every enum-typed property, including the enum defaults below: BookSource.Upload
        // is written as the text Upload and SessionStatus.InProgress as InProgress. Renaming an
        // enum member changes the stored text, and rows holding the old name then no longer
        // convert back.
        configurationBuilder.Properties<Enum>().HaveConversion<string>();
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // ---------------- Family ----------------
        modelBuilder.Entity<Family>(e =>
        {
            e.ToTable("Families");
            e.HasKey(f => f.Id);
            e.Property(f => f.Name).IsRequired();
            // InviteCode is configured by name and made required; the unique index on the next
            // line rejects a second family with the same code when the change is saved.
            e.Property<string>("InviteCode").IsRequired();
            e.HasIndex("InviteCode").IsUnique();
        });

        // ---------------- User ----------------
        modelBuilder.Entity<User>(e =>
        {
            e.ToTable("Users");
            e.HasKey(u => u.Id);
            e.Property(u => u.DisplayName).IsRequired();
            // Index for looking users up by family; the query filter below also applies to those
            // lookups, so removed users stay out of them.
            e.HasIndex(u => u.FamilyId);

            // Global query filter: hide soft-deleted rows. Sync-engine reads use IgnoreQueryFilters().
            e.HasQueryFilter(u => u.RemovedAt == null);
        });

        // ---------------- FamilySettings (1:1 with Family) ----------------
        modelBuilder.Entity<FamilySettings>(e =>
        {
            e.ToTable("FamilySettings");
            // The key is also the foreign key to Family, so a family has at most one settings row,
            // and the cascade rule removes that row with its family.
            e.HasKey(s => s.FamilyId);
            e.HasOne<Family>()
                .WithOne()
                .HasForeignKey<FamilySettings>(s => s.FamilyId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        // ---------------- Book ----------------
        modelBuilder.Entity<Book>(e =>
        {
            e.ToTable("Books");
            e.HasKey(b => b.Id);
            e.Property(b => b.Title).IsRequired();
            e.Property(b => b.Status).IsRequired();
            // Source, Language, CoverIsDefault, ContentType and NeedsReview get column defaults
            // that the database fills in on inserts that leave the column out; enum defaults are
            // written by name through the convention above.
            e.Property(b => b.Source).HasDefaultValue(BookSource.Upload);
            e.Property(b => b.Language).HasDefaultValue("zh");
            e.Property(b => b.AddedAt).HasDefaultValueSql(DefaultNowSql());
            e.Property(b => b.CoverIsDefault).HasDefaultValue(true);
            e.Property(b => b.ContentType).IsRequired().HasDefaultValue(BookContentType.Book);
            e.Property(b => b.MetadataConfidence);
            // Both array columns go through the JSON converters, so each holds one text value such
            // as ["a","b"] instead of a separate table.
            e.Property(b => b.SubjectHeadingsBisac).HasConversion(StringArrayToJson, StringArrayFromJson);
            e.Property(b => b.SubjectTags).HasConversion(StringArrayToJson, StringArrayFromJson);
            e.Property(b => b.NeedsReview).HasDefaultValue(true);
            // The composite index leads with FamilyId, so it serves queries by family alone as
            // well as by family and visibility.
            e.HasIndex(b => new { b.FamilyId, b.Visibility });
            // A set DeletedAt marks a soft delete: Books LINQ queries skip such rows, while SQL
            // built from SqliteMirrorRows.BookColumns still returns them.
            e.HasQueryFilter(b => b.DeletedAt == null);
        });

        // ---------------- BookVisibility (composite key: BookId, UserId) ----------------
        modelBuilder.Entity<BookVisibilityEntry>(e =>
        {
            e.ToTable("BookVisibility");
            // One row grants one user one book; adding the same BookId and UserId pair twice
            // conflicts on this key.
            e.HasKey(v => new { v.BookId, v.UserId });
        });

        // ---------------- Page ----------------
        modelBuilder.Entity<Page>(e =>
        {
            e.ToTable("Pages");
            e.HasKey(p => p.Id);
            e.Property(p => p.Skipped).HasDefaultValue(false);
            e.Property(p => p.UpdatedAt).HasDefaultValueSql(DefaultNowSql());
            // Not unique: the index speeds reading a book's pages by number but does not stop two
            // pages sharing a number.
            e.HasIndex(p => new { p.BookId, p.PageNumber });
        });

        // ---------------- Translation ----------------
        modelBuilder.Entity<Translation>(e =>
        {
            e.ToTable("Translations");
            // At most one translation per page and language code, so a second text for the same
            // pair has to update the row rather than insert one.
            e.HasKey(t => new { t.PageId, t.LangCode });
            e.Property(t => t.Text).IsRequired();
            e.Property(t => t.GeneratedAt).HasDefaultValueSql(DefaultNowSql());
        });

        // ---------------- ReadingSession / Analysis ----------------
        modelBuilder.Entity<ReadingSession>(e =>
        {
            e.ToTable("ReadingSessions");
            e.HasKey(s => s.Id);
            e.Property(s => s.StartedAt).HasDefaultValueSql(DefaultNowSql());
            // New sessions default to the status name InProgress; the index below orders one
            // user's sessions of a book by start time.
            e.Property(s => s.Status).IsRequired().HasDefaultValue(SessionStatus.InProgress);
            e.HasIndex(s => new { s.UserId, s.BookId, s.StartedAt });
        });

        modelBuilder.Entity<Analysis>(e =>
        {
            e.ToTable("Analyses");
            // SessionId is the key, so each reading session has at most one analysis row.
            e.HasKey(a => a.SessionId);
            e.Property(a => a.GeneratedAt).HasDefaultValueSql(DefaultNowSql());
        });

        // ---------------- Page edit request ----------------
        modelBuilder.Entity<PageEditRequest>(e =>
        {
            e.ToTable("PageEditRequests");
            e.HasKey(r => r.Id);
            e.Property(r => r.Status).IsRequired().HasDefaultValue(EditRequestStatus.Pending);
        });

        // ---------------- Book edit request ----------------
        modelBuilder.Entity<BookEditRequest>(e =>
        {
            e.ToTable("BookEditRequests");
            e.HasKey(r => r.Id);
            e.Property(r => r.Status).IsRequired().HasDefaultValue(EditRequestStatus.Pending);
            // These two properties and FamilyId below are configured by string name, using the
            // same JSON converters as Book.
            e.Property<string[]>("SubjectHeadingsBisac").HasConversion(StringArrayToJson, StringArrayFromJson);
            e.Property<string[]>("SubjectTags").HasConversion(StringArrayToJson, StringArrayFromJson);
            e.Property(r => r.SuggestedAt).HasDefaultValueSql(DefaultNowSql());
            e.Property<Guid>("FamilyId");
            // Indexed for reading one family's book edit requests.
            e.HasIndex("FamilyId");
        });

        // ---------------- Badge ----------------
        modelBuilder.Entity<Badge>(e =>
        {
            e.ToTable("Badges");
            e.HasKey(b => b.Id);
            e.Property(b => b.BadgeType).IsRequired();
            // Tier is configured by name, required, and defaults to the text bronze on inserts
            // that omit it.
            e.Property<string>("Tier").IsRequired().HasDefaultValue("bronze");
            e.Property(b => b.EarnedAt).HasDefaultValueSql(DefaultNowSql());
        });

        // ---------------- DeviceToken ----------------
        modelBuilder.Entity<DeviceToken>(e =>
        {
            e.ToTable("DeviceTokens");
            e.HasKey(d => d.Id);
            e.Property(d => d.Token).IsRequired();
            e.Property(d => d.Platform).IsRequired();
        });

        // ---------------- Notification ----------------
        modelBuilder.Entity<Notification>(e =>
        {
            e.ToTable("Notifications");
            e.HasKey(n => n.Id);
            e.Property(n => n.Type).IsRequired();
            e.Property<string>("Title").IsRequired();
            e.Property(n => n.CreatedAt).HasDefaultValueSql(DefaultNowSql());
        });

        // ---------------- SyncQueue ----------------
        modelBuilder.Entity<SyncQueueEntry>(e =>
        {
            e.ToTable("SyncQueue");
            e.HasKey(s => s.Id);
            e.Property(s => s.EntityType).IsRequired();
            e.Property(s => s.Operation).IsRequired();
            e.Property(s => s.CreatedAt).HasDefaultValueSql(DefaultNowSql());
            // Supports reading queued changes in CreatedAt order; CreatedAt defaults to the SQL
            // now when the insert leaves it out.
            e.HasIndex(s => s.CreatedAt);
            // Supports finding the queued changes for one entity by its type name and id.
            e.HasIndex(s => new { s.EntityType, s.EntityId });
        });
    }
}
