using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// Supabase Postgrest implementation of <see cref="ISkippedWordRepository"/> over the
/// <c>skipped_words</c> table: one row per reader, book and word key. The key is the word's
/// text, trimmed, as the lists' cards carry it; an unapproved row is a proposal the reads of the
/// skip list leave out.
/// </summary>
public sealed class SupabaseSkippedWordRepository : ISkippedWordRepository
{
    private readonly Supabase.Client _supabase;
    private readonly ILogger<SupabaseSkippedWordRepository> _logger;

    public SupabaseSkippedWordRepository(Supabase.Client supabase, ILogger<SupabaseSkippedWordRepository> logger)
    {
        _supabase = supabase;
        _logger = logger;
    }

    public event EventHandler? Changed;

    private static string Key(string wordText) => wordText.Trim();

    public async Task<IReadOnlySet<string>> GetSkippedKeysAsync(Guid readerId, Guid bookId, CancellationToken ct = default) =>
        (await GetSkippedAsync(readerId, bookId, ct)).Select(e => e.Key).ToHashSet(StringComparer.Ordinal);

    public async Task<IReadOnlyList<SkippedWordEntry>> GetSkippedAsync(Guid readerId, Guid bookId, CancellationToken ct = default)
    {
        try
        {
            var response = await _supabase.From<SupabaseSkippedWordRow>()
                .Filter("user_id", Supabase.Postgrest.Constants.Operator.Equals, readerId.ToString())
                .Filter("book_id", Supabase.Postgrest.Constants.Operator.Equals, bookId.ToString())
                .Filter("approved", Supabase.Postgrest.Constants.Operator.Equals, "true")
                .Order("created_at", Supabase.Postgrest.Constants.Ordering.Ascending)
                .Get(ct);
            return response.Models.Select(r => new SkippedWordEntry(r.WordKey, r.WordText ?? r.WordKey)).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "skipped_words: reading the skips of book {BookId} failed", bookId);
            return [];
        }
    }

    public async Task<IReadOnlyList<SkipProposal>> GetProposalsForBookAsync(Guid bookId, CancellationToken ct = default)
    {
        try
        {
            var response = await _supabase.From<SupabaseSkippedWordRow>()
                .Filter("book_id", Supabase.Postgrest.Constants.Operator.Equals, bookId.ToString())
                .Filter("approved", Supabase.Postgrest.Constants.Operator.Equals, "false")
                .Order("created_at", Supabase.Postgrest.Constants.Ordering.Ascending)
                .Get(ct);
            return response.Models.Select(r => new SkipProposal(r.UserId, r.WordText ?? r.WordKey, r.CreatedAt)).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "skipped_words: reading the skip proposals of book {BookId} failed", bookId);
            return [];
        }
    }

    public async Task SkipAsync(Guid readerId, Guid bookId, string wordText, bool approved, CancellationToken ct = default)
    {
        await _supabase.From<SupabaseSkippedWordRow>().Upsert(new SupabaseSkippedWordRow
        {
            UserId = readerId,
            BookId = bookId,
            WordKey = Key(wordText),
            WordText = wordText,
            Approved = approved,
        }, cancellationToken: ct);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public async Task ApproveAsync(Guid readerId, Guid bookId, string wordText, CancellationToken ct = default)
    {
        await Row(readerId, bookId, wordText).Set(r => r.Approved, true).Update(cancellationToken: ct);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public async Task UnskipAsync(Guid readerId, Guid bookId, string wordText, CancellationToken ct = default)
    {
        await Row(readerId, bookId, wordText).Delete(cancellationToken: ct);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private Supabase.Postgrest.Interfaces.IPostgrestTable<SupabaseSkippedWordRow> Row(Guid readerId, Guid bookId, string wordText) =>
        _supabase.From<SupabaseSkippedWordRow>()
            .Filter("user_id", Supabase.Postgrest.Constants.Operator.Equals, readerId.ToString())
            .Filter("book_id", Supabase.Postgrest.Constants.Operator.Equals, bookId.ToString())
            .Filter("word_key", Supabase.Postgrest.Constants.Operator.Equals, Key(wordText));
}

[Table("skipped_words")]
internal class SupabaseSkippedWordRow : BaseModel
{
    [PrimaryKey("user_id", true)] public Guid UserId { get; set; }
    /// <summary>Left out of writes: the database takes it from the reader's family.</summary>
    [Column("family_id", JsonIgnoreCondition.Never, true, true)] public Guid? FamilyId { get; set; }
    [Column("book_id", JsonIgnoreCondition.Never, false, false)] public Guid BookId { get; set; }
    [Column("word_key", JsonIgnoreCondition.Never, false, false)] public string WordKey { get; set; } = "";
    [Column("word_text", JsonIgnoreCondition.Never, false, false)] public string? WordText { get; set; }
    [Column("approved", JsonIgnoreCondition.Never, false, false)] public bool Approved { get; set; }
    [Column("created_at", JsonIgnoreCondition.Never, true, true)] public DateTimeOffset CreatedAt { get; set; }
}
