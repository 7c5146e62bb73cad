/*
 * Fetches page OCR text from Supabase pages, either as one stub per page for a set of books
 * (GetAsync) or as a page-id-to-text map for a set of pages (GetOcrForBookAsync). Both methods
 * check connectivity first, then split the ids into groups of TextBatch and, for each group, read
 * rows RowWindow at a time, ordered by id and limited to rows whose RemovedAt is null. Results
 * from every group and window are appended into one collection that is returned at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using Supabase;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Connectivity;
using AlmeBex.Core.Library;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// Fetches page text from Supabase for the online search cache-miss path.
/// Reuses the exact same RLS-scoped query and batching as the then-periodic online text sync.
/// </summary>
public sealed class SupabasePageTextSource : IPageTextSource
{
    /// <summary>
    /// Rows per request: Range(offset, offset + 999) asks for rows 0–999, then 1000–1999, and so
    /// on, and a window shorter than this ends the loop for the current group.
    /// </summary>
    private const int RowWindow = 1000;
    /// <summary>
    /// Ids per In filter; for example 250 ids become groups of 100, 100 and 50, each queried
    /// separately.
    /// </summary>
    private const int TextBatch = 100;

    private readonly Client _supabase;
    private readonly IAuthService _auth;
    private readonly IConnectivity _conn;

    public SupabasePageTextSource(Client supabase, IAuthService auth, IConnectivity conn)
    {
        _supabase = supabase ?? throw new ArgumentNullException(nameof(supabase));
        _auth = auth ?? throw new ArgumentNullException(nameof(auth));
        _conn = conn ?? throw new ArgumentNullException(nameof(conn));
    }

    /// <summary>
    /// Runs before the argument checks in both methods, so an offline call with null ids throws
    /// "Offline" rather than ArgumentNullException.
    /// </summary>
    private void RequireOnline()
    {
        if (!_conn.IsOnline)
            throw new InvalidOperationException("Offline");
    }

    public async Task<IReadOnlyList<PageTextStub>> GetAsync(
        IReadOnlyCollection<Guid> bookIds,
        CancellationToken ct = default)
    {
        RequireOnline();
        if (bookIds is null) throw new ArgumentNullException(nameof(bookIds));
        // An empty id set returns at once without any request.
        if (bookIds.Count == 0) return Array.Empty<PageTextStub>();
        // Same batch size as the then-periodic online text sync.
        var all = new List<PageTextStub>();
        foreach (Guid[] group in bookIds.Chunk(TextBatch))
        {
            // The In operator takes a list of objects, so the Guid group is boxed into one.
            var ids = group.Cast<object>().ToList();
            // With exactly 1000 matching rows the first window is full, so a second request is
            // made; it returns 0 rows and ends the loop.
            for (int offset = 0; ; offset += RowWindow)
            {
                // Ordering by Id gives each offset window a fixed place in the sequence, so
                // consecutive windows neither repeat nor skip rows. WaitAsync(ct) stops the wait
                // on cancellation; the request itself gets no token.
                var response = await _supabase.From<SupabasePageRow>()
                    .Filter(p => p.BookId, Supabase.Postgrest.Constants.Operator.In, ids)
                    .Filter(p => p.RemovedAt!, Supabase.Postgrest.Constants.Operator.Is, (object?)null)
                    .Order(p => p.Id, Supabase.Postgrest.Constants.Ordering.Ascending)
                    .Range(offset, offset + RowWindow - 1)
                    .Get().WaitAsync(ct);
                // A null Models counts as an empty window, which also ends the loop.
                var rows = response.Models ?? new List<SupabasePageRow>();
                // OriginalOcrText is passed through unchanged and may be null here.
                all.AddRange(rows.ConvertAll(m => new PageTextStub(m.Id, m.BookId, m.OriginalOcrText)));
                if (rows.Count < RowWindow) break;
            }
        }
        return all;
    }

    public async Task<IReadOnlyDictionary<Guid, string>> GetOcrForBookAsync(
        IReadOnlyCollection<Guid> pageIds,
        CancellationToken ct = default)
    {
        RequireOnline();
        if (pageIds is null) throw new ArgumentNullException(nameof(pageIds));
        if (pageIds.Count == 0) return new Dictionary<Guid, string>();
        // Same batch size as the then-periodic online text sync (chunk by 100 to fit
        // PostgREST IN-list URL limits).
        var results = new Dictionary<Guid, string>();
        foreach (Guid[] group in pageIds.Chunk(TextBatch))
        {
            var ids = group.Cast<object>().ToList();
            for (int offset = 0; ; offset += RowWindow)
            {
                var response = await _supabase.From<SupabasePageRow>()
                    .Filter(p => p.Id, Supabase.Postgrest.Constants.Operator.In, ids)
                    .Filter(p => p.RemovedAt!, Supabase.Postgrest.Constants.Operator.Is, (object?)null)
                    .Order(p => p.Id, Supabase.Postgrest.Constants.Ordering.Ascending)
                    .Range(offset, offset + RowWindow - 1)
                    .Get().WaitAsync(ct);
                var rows = response.Models ?? new List<SupabasePageRow>();
                foreach (SupabasePageRow row in rows)
                {
                    // Null text is stored as an empty string, and indexer assignment lets a
                    // repeated page id overwrite its entry instead of throwing.
                    results[row.Id] = row.OriginalOcrText ?? string.Empty;
                }
                if (rows.Count < RowWindow) break;
            }
        }
        return results;
    }
}
