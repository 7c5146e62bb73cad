using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Supabase;
using Supabase.Postgrest;
using Supabase.Postgrest.Exceptions;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// Supabase-backed book-reading-grade repository.
///
/// This repository deliberately exposes no change notifications.
/// </summary>
public sealed class SupabaseBookReadingGradeRepository : IBookReadingGradeRepository
{
    private readonly Client _supabase;
    private readonly ILogger<SupabaseBookReadingGradeRepository> _logger;

    public SupabaseBookReadingGradeRepository(Client supabase, ILogger<SupabaseBookReadingGradeRepository> logger)
    {
        ArgumentNullException.ThrowIfNull(supabase);
        ArgumentNullException.ThrowIfNull(logger);
        _supabase = supabase;
        _logger = logger;
    }

    public async Task<BookReadingGrade?> GetAsync(Guid bookId, Guid readerId, CancellationToken ct = default)
    {
        // Filters on both ids; when no row matches, row is null and the method returns null.
        var row = await _supabase.From<SupabaseBookReadingGradeRow>()
            .Where(r => r.BookId == bookId && r.ReaderProfileId == readerId)
            .Single(ct);
        return row?.ToDomain();
    }

    public async Task<IReadOnlyDictionary<Guid, BookReadingGrade>> GetForReaderAsync(Guid readerId, CancellationToken ct = default)
    {
        var response = await _supabase.From<SupabaseBookReadingGradeRow>()
            .Where(r => r.ReaderProfileId == readerId)
            .Get(ct);
        // Keys the result by BookId, so ToDictionary throws if two of this reader's rows share a
        // book id; no rows gives an empty dictionary.
        return response.Models
            .Select(row => row.ToDomain())
            .ToDictionary(grade => grade.BookId);
    }

    public async Task UpsertAsync(BookReadingGrade grade, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(grade);

        await _supabase.From<SupabaseBookReadingGradeRow>()
            .Upsert(SupabaseBookReadingGradeRow.FromDomain(grade), new QueryOptions
            {
                OnConflict = "book_id,reader_profile_id",
            }, cancellationToken: ct);
    }

    /// <summary>
    /// Removes every row matching both the book id and the reader id.
    /// </summary>
    public async Task DeleteAsync(Guid bookId, Guid readerId, CancellationToken ct = default) =>
        await _supabase.From<SupabaseBookReadingGradeRow>()
            .Where(r => r.BookId == bookId && r.ReaderProfileId == readerId)
            .Delete(cancellationToken: ct);
}
