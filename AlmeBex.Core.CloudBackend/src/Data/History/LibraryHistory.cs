/*
 * Reads a library's grouped change history and restores books to an earlier point, calling
 * database RPCs through the Supabase client. Each response body goes through Rows, and each JSON
 * row becomes one record. GetHistoryAsync returns LibraryChange groups. PlanRestoreAsync and
 * RestoreAsync both call RestoreFromPreviousSignInAsync, differing only in the p_commit flag they
 * send, and return the same per-book LibraryRestoreLine shape.
 */
using System.Text.Json;
using Supabase;
using Supabase.Postgrest.Exceptions;

namespace AlmeBex.Core.CloudBackend.Data.History;

/// <summary>
/// One group of changes between ChangedFrom and ChangedTo. Example: a ChangedFrom of
/// 10:00:00.000005 gives a RestorePoint of 10:00:00.000004, since 10 ticks is one microsecond.
/// </summary>
public sealed record LibraryChange(
    DateTimeOffset ChangedFrom,
    DateTimeOffset ChangedTo,
    string? ChangedByName,
    bool IsRestore,
    int BooksChanged,
    int PagesChanged)
{
    /// <summary>Just before the group's first change, so a restore there undoes the whole group (timestamps are to the microsecond).</summary>
    public DateTimeOffset RestorePoint => ChangedFrom.AddTicks(-10);
}

/// <summary>One scoped book's outcome from the restore.</summary>
public sealed record LibraryRestoreLine(
    Guid BookId,
    string? Title,
    bool BookFieldsRestored,
    int PagesRestored,
    int PagesRemoved,
    int PagesRecreated,
    int PicturesMissing,
    bool BookDeletedSince,
    bool BookRecreated,
    bool BookArchived,
    DateTimeOffset? RestoredAt)
{
    /// <summary>
    /// Only book fields and page counts decide this, so a line with just PicturesMissing or the
    /// deleted, recreated or archived flags set reports false.
    /// </summary>
    public bool HasRestorableChanges =>
        BookFieldsRestored || PagesRestored > 0 || PagesRemoved > 0 || PagesRecreated > 0;

    /// <summary>
    /// Sum of the three page counts, e.g. 2 restored, 1 removed and 0 recreated gives 3.
    /// </summary>
    public int PagesChanged => PagesRestored + PagesRemoved + PagesRecreated;
}

public sealed partial class SupabaseLibraryHistoryService : ILibraryHistoryService
{
    private readonly global::Supabase.Client _supabase;

    public SupabaseLibraryHistoryService(global::Supabase.Client supabase) => _supabase = supabase;

    /// <summary>
    /// A null bookId is sent as a null p_book_id.
    /// </summary>
    public async Task<IReadOnlyList<LibraryChange>> GetHistoryAsync(Guid? bookId = null, CancellationToken ct = default)
    {
        var response = await _supabase.Rpc("library_changes_since_previous_sign_in",
            new { p_book_id = bookId });

        // Rows whose ChangedFrom or ChangedTo reads as the default value are dropped, so every
        // returned change has both ends set.
        return Rows(response.Content)
            .Select(row => new LibraryChange(
                ChangedFrom: ReadDate(row, "changed_from")!.Value,
                ChangedTo: ReadDate(row, "changed_to")!.Value,
                ChangedByName: ReadText(row, "changed_by_name"),
                IsRestore: ReadBool(row, "is_restore"),
                BooksChanged: ReadInt(row, "books_changed"),
                PagesChanged: ReadInt(row, "pages_changed")))
            .Where(change => change.ChangedFrom != default && change.ChangedTo != default)
            .ToArray();
    }

    /// <summary>
    /// Shared path for planning and committing. The instant is converted to UTC before it is sent,
    /// and p_user_id is always sent as null.
    /// </summary>
    public async Task<IReadOnlyList<LibraryRestoreLine>> RestoreFromPreviousSignInAsync(
        bool commit,
        DateTimeOffset at,
        Guid? bookId,
        CancellationToken ct = default)
    {
        var response = await _supabase.Rpc("library_restore_to_previous_sign_in",
            new { p_commit = commit, p_at = at.ToUniversalTime(), p_user_id = (Guid?)null, p_book_id = bookId });

        // One line per returned row, kept in the order the RPC returned them.
        return Rows(response.Content)
            .Select(row => new LibraryRestoreLine(
                BookId: ReadGuid(row, "book_id"),
                Title: ReadText(row, "title"),
                BookFieldsRestored: ReadBool(row, "book_fields_restored"),
                PagesRestored: ReadInt(row, "pages_restored"),
                PagesRemoved: ReadInt(row, "pages_removed"),
                PagesRecreated: ReadInt(row, "pages_recreated"),
                PicturesMissing: ReadInt(row, "pictures_missing"),
                BookDeletedSince: ReadBool(row, "book_deleted_since"),
                BookRecreated: ReadBool(row, "book_recreated"),
                BookArchived: ReadBool(row, "book_archived"),
                RestoredAt: ReadDate(row, "restored_at")))
            .ToArray();
    }

    public Task<IReadOnlyList<LibraryRestoreLine>> PlanRestoreAsync(DateTimeOffset at, Guid? bookId = null, CancellationToken ct = default) =>
        RestoreFromPreviousSignInAsync(commit: false, at, bookId, ct);

    public Task<IReadOnlyList<LibraryRestoreLine>> RestoreAsync(DateTimeOffset at, Guid? bookId = null, CancellationToken ct = default) =>
        RestoreFromPreviousSignInAsync(commit: true, at, bookId, ct);

    /// <summary>
    /// Normalizes an RPC body into rows. Null, empty or whitespace content gives no rows. A JSON
    /// array gives one element per item. Any other single value is wrapped as a one-row list.
    /// Malformed JSON makes JsonSerializer throw JsonException.
    /// </summary>
    private static IReadOnlyList<JsonElement> Rows(string? content)
    {
        if (string.IsNullOrWhiteSpace(content)) return [];

        var root = JsonSerializer.Deserialize<JsonElement>(content);
        return root.ValueKind == JsonValueKind.Array ? root.EnumerateArray().ToArray() : [root];
    }
}
