/*
 * Mirrors the editor's local EF Core store against the cloud's book and page repositories, always
 * sending before reading. Changed books are created or patched in the cloud; then the open book's
 * changed pages are created, updated, deleted or reordered; then the cloud's pages, and on a full
 * sync its books, are read back. The store's ChangedBookIds and ChangedPageIds sets mark work not
 * yet sent: a push removes ids once they are sent, and a pull skips any id still marked. Items
 * created locally take their cloud id by being removed and re-added under the new key.
 */
using Microsoft.EntityFrameworkCore;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Data;

namespace AlmeBex.Cloud;

/// <summary>
/// Keeps the book editor's store (<see cref="EditorStore"/>) and the cloud in step: sends the books
/// and the open book's pages saved in the store since the last sync, then reads the cloud's copy back.
/// </summary>
public sealed class EditorCloudSync(EditorStore db, IBookRepository books, IPageRepository pages, IAuthService auth,
    Func<Guid?> openBookId)
{
    // Cloud pages the store has read, by book: only these are deleted in the cloud when the store drops them.
    private readonly Dictionary<Guid, HashSet<Guid>> _knownCloudPages = [];

    // One sync at a time: two at once would send the same saved page twice, the second with a stale version.
    private readonly SemaphoreSlim _syncing = new(1, 1);

    /// <summary>Sends the saved changes, then reads the open book's pages back; a full sync reads the books too.</summary>
    public async Task SyncAsync(bool forceFull = false, CancellationToken ct = default)
    {
        // The wait sits outside the try, so a cancelled wait never releases a slot it did not
        // take.
        await _syncing.WaitAsync(ct);
        try
        {
            // Books go first, so a book new to the cloud is created and rekeyed before its pages
            // are sent.
            await PushBooksAsync(ct);
            if (openBookId() is { } bookId)
            {
                // Pages are pushed before they are pulled: the pull then overwrites the sent rows
                // with the cloud's copy, including new ids and version numbers.
                await PushPagesAsync(bookId, ct);
                await PullPagesAsync(bookId, ct);
            }
            // Without a full sync, books are only sent and never read back.
            if (forceFull) await PullBooksAsync(ct);
        }
        finally
        {
            _syncing.Release();
        }
    }

    /// <summary>Reads the account's books into the store, keeping the editor's own fields, and returns them.</summary>
    public async Task<IReadOnlyList<Book>> PullBooksAsync(CancellationToken ct = default)
    {
        var remote = await books.GetForCurrentUserAsync(ct: ct);
        var result = new List<Book>(remote.Count);
        foreach (var cloudBook in remote)
        {
            var local = await db.Books.FindAsync([cloudBook.Id], ct);
            if (local is null)
            {
                db.Books.Add(cloudBook);
                result.Add(cloudBook);
                continue;
            }
            // A book with unsent changes keeps its local copy whole and the cloud's copy is
            // ignored.
            if (db.ChangedBookIds.Contains(local.Id))
            {
                result.Add(local);
                continue;
            }
            // SetValues copies every matching property of the cloud book onto the tracked row, so
            // these editor-only fields are saved to a tuple first and written back afterwards;
            // otherwise the cloud's values would replace them.
            var own = (local.Category, local.Tag, local.Grade, local.Year, local.CollectableChars, local.Chars,
                local.IsCasual, local.IsSystem, local.ChinesePinyin, local.PageNumberOfCover);
            db.Entry(local).CurrentValues.SetValues(cloudBook);
            (local.Category, local.Tag, local.Grade, local.Year, local.CollectableChars, local.Chars,
                local.IsCasual, local.IsSystem, local.ChinesePinyin, local.PageNumberOfCover) = own;
            result.Add(local);
        }
        var remoteIds = remote.Select(b => b.Id).ToHashSet();
        // Only rows the context tracks are checked, and ToList lets them be removed while
        // iterating; books with unsent changes stay even when the cloud no longer has them.
        foreach (var gone in db.Books.Local.Where(b => !remoteIds.Contains(b.Id) && !db.ChangedBookIds.Contains(b.Id)).ToList())
            db.Books.Remove(gone);
        await db.SaveFromCloudAsync(ct);
        return result;
    }

    /// <summary>Reads a book's pages into the store; pages with changes not yet sent keep them.</summary>
    public async Task PullPagesAsync(Guid bookId, CancellationToken ct = default)
    {
        var remote = await pages.GetForBookAsync(bookId, ct);
        var local = await db.BookPages.Where(p => p.BookId == bookId).ToListAsync(ct);
        var byId = local.ToDictionary(p => p.Id);
        foreach (var page in remote)
        {
            if (!byId.TryGetValue(page.Id, out var row))
            {
                // A page new to the store takes the cloud id, with its UpdatedAt as the creation
                // time in UTC.
                row = new BookPage { Id = page.Id, BookId = bookId, CreatedAt = page.UpdatedAt.UtcDateTime };
                db.BookPages.Add(row);
            }
            else if (db.ChangedPageIds.Contains(row.Id))
            {
                // A page with unsent edits is left untouched, so a pull never discards work that
                // was not pushed.
                continue;
            }
            row.PageNumber = page.PageNumber;
            row.OcrText = page.ReferenceText;
            row.ImageUri = page.ImageBlobPath;
            // For example, cloud pinyin "ni3  hao3" is stored as ["ni3", "hao3"].
            row.Pinyin = SplitPinyin(page.Pinyin);
            row.EnglishTranslation = page.EnglishTranslation;
            row.Skipped = page.Skipped;
            // This version is what PushPagesAsync compares against the cloud and sends as the
            // expected version.
            row.Version = page.Version;
            row.ModifiedAt = page.EditedAt?.UtcDateTime;
        }
        var remoteIds = remote.Select(p => p.Id).ToHashSet();
        // Pages created locally but not yet pushed are still marked as changed, so they survive
        // this removal.
        foreach (var row in local.Where(p => !remoteIds.Contains(p.Id) && !db.ChangedPageIds.Contains(p.Id)))
            db.BookPages.Remove(row);
        // Records exactly the ids the cloud had at this pull: PushPagesAsync deletes a cloud page
        // only if it is in this set and gone from the store, so a cloud page this store has never
        // read is never deleted.
        _knownCloudPages[bookId] = remoteIds;
        await db.SaveFromCloudAsync(ct);
    }

    /// <summary>Copies a page the editor saved straight to the cloud into the store.</summary>
    public async Task AcceptSavedPageAsync(Guid pageId, string? text, string? pinyin, string? translation, bool skipped,
        int version, CancellationToken ct = default)
    {
        var row = await db.BookPages.FindAsync([pageId], ct);
        // An unknown page id stores nothing.
        if (row is null) return;
        row.OcrText = text;
        row.Pinyin = SplitPinyin(pinyin);
        row.EnglishTranslation = translation;
        row.Skipped = skipped;
        row.Version = version;
        await db.SaveFromCloudAsync(ct);
    }

    /// <summary>
    /// A null separator splits on any whitespace and empty entries are dropped, so null or blank
    /// text gives an empty list.
    /// </summary>
    public static List<string> SplitPinyin(string? pinyin) =>
        [.. (pinyin ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)];

    private async Task PushBooksAsync(CancellationToken ct)
    {
        if (db.ChangedBookIds.Count == 0) return;
        // The cloud's ids tell books to create apart from books to update.
        var remoteIds = (await books.GetForCurrentUserAsync(ct: ct)).Select(b => b.Id).ToHashSet();
        // ToList copies the set because ids are removed from it inside the loop.
        foreach (var id in db.ChangedBookIds.ToList())
        {
            var book = await db.Books.FindAsync([id], ct);
            if (book is null)
            {
                // A marked book with no row is unmarked without any cloud call.
                db.ChangedBookIds.Remove(id);
                continue;
            }
            if (!remoteIds.Contains(id))
            {
                // Without a family the sync stops here, and this id and the ones after it stay
                // marked for the next sync.
                var familyId = await auth.GetFamilyIdAsync(ct)
                    ?? throw new InvalidOperationException("Join or create a family before adding books.");
                var cloudId = await books.CreateDraftAsync(new NewBookDraft(familyId, auth.CurrentUserId ?? Guid.Empty,
                    book.Title, book.Author, book.ContentType, Language: book.Language), ct);
                // After the rekey, book.Id is the cloud id, so the metadata patch below reaches
                // the new cloud book.
                await RekeyBookAsync(book, cloudId, ct);
            }
            // The draft carries only title, author, content type and language, so new books get
            // their summary and translated title from this patch too.
            await books.UpdateMetadataAsync(book.Id, new BookMetadataPatch(Title: book.Title, Author: book.Author,
                Summary: book.Summary, TitleTranslated: book.TitleTranslated, ContentType: book.ContentType), ct);
            // The mark is removed only after both calls succeed; a throw leaves it for the next
            // sync.
            db.ChangedBookIds.Remove(id);
        }
    }

    /// <summary>
    /// A tracked entity's key cannot be changed, so the book is detached, its old row deleted
    /// directly in the database, and the same object added back under the cloud id; its pages are
    /// moved to the new id in the same save.
    /// </summary>
    private async Task RekeyBookAsync(Book book, Guid cloudId, CancellationToken ct)
    {
        var oldId = book.Id;
        db.Entry(book).State = EntityState.Detached;
        await db.Books.Where(b => b.Id == oldId).ExecuteDeleteAsync(ct);
        book.Id = cloudId;
        db.Books.Add(book);
        foreach (var row in await db.BookPages.Where(p => p.BookId == oldId).ToListAsync(ct))
            row.BookId = cloudId;
        await db.SaveFromCloudAsync(ct);
    }

    private async Task PushPagesAsync(Guid bookId, CancellationToken ct)
    {
        var remote = (await pages.GetForBookAsync(bookId, ct)).ToDictionary(p => p.Id);
        var local = await db.BookPages.Where(p => p.BookId == bookId).OrderBy(p => p.PageNumber).ToListAsync(ct);
        var localIds = local.Select(p => p.Id).ToHashSet();
        // Before any pull of this book the set is empty and no cloud page is deleted.
        var known = _knownCloudPages.GetValueOrDefault(bookId) ?? [];
        var changed = false;
        foreach (var gone in remote.Keys.Where(id => known.Contains(id) && !localIds.Contains(id)).ToList())
        {
            await pages.DeleteAsync(gone, ct);
            // The deleted page is dropped from the lookup so it is not matched below, and the
            // order is checked afterwards.
            remote.Remove(gone);
            changed = true;
        }

        foreach (var row in local.Where(p => db.ChangedPageIds.Contains(p.Id)))
        {
            if (!remote.TryGetValue(row.Id, out var cloudPage))
            {
                // A changed page the cloud lacks is created and rekeyed the same way as a book.
                var oldId = row.Id;
                var cloudId = await pages.CreateAsync(bookId, row.PageNumber, row.OcrText ?? "", row.ImageUri!, null, ct);
                db.Entry(row).State = EntityState.Detached;
                await db.BookPages.Where(p => p.Id == oldId).ExecuteDeleteAsync(ct);
                row.Id = cloudId;
                // The new cloud page is taken to be at version 1, and the version this call
                // returns is stored.
                row.Version = await pages.UpdateContentAsync(cloudId, 1, row.OcrText ?? "", string.Join(" ", row.Pinyin),
                    row.EnglishTranslation ?? "", row.Skipped, ct: ct);
                db.BookPages.Add(row);
                // Only the old id was marked, so the rekeyed row ends up unmarked.
                db.ChangedPageIds.Remove(oldId);
                changed = true;
                continue;
            }
            var version = cloudPage.Version;
            if (row.ImageUri is not null && row.ImageUri != cloudPage.ImageBlobPath)
            {
                await pages.UpdateImageAsync(row.Id, row.ImageUri, ct);
                // Sending an image moves the cloud version, so it is read again; the content
                // update would otherwise carry a stale version.
                version = (await pages.GetForBookAsync(bookId, ct)).First(p => p.Id == row.Id).Version;
            }
            var pinyin = string.Join(" ", row.Pinyin);
            // Content is sent only when a field differs from the cloud, or when the image update
            // changed the version; null cloud pinyin matches an empty list.
            if (row.OcrText != cloudPage.ReferenceText || pinyin != (cloudPage.Pinyin ?? "")
                || row.EnglishTranslation != cloudPage.EnglishTranslation || row.Skipped != cloudPage.Skipped
                || version != cloudPage.Version)
            {
                row.Version = await pages.UpdateContentAsync(row.Id, version, row.OcrText ?? "", pinyin,
                    row.EnglishTranslation ?? "", row.Skipped, ct: ct);
            }
            // A changed page number alone triggers the reorder below instead of a content update.
            if (row.PageNumber != cloudPage.PageNumber) changed = true;
        }

        if (changed)
        {
            var order = local.OrderBy(p => p.PageNumber).Select(p => (p.Id, p.PageNumber)).ToList();
            var cloudOrder = (await pages.GetForBookAsync(bookId, ct)).OrderBy(p => p.PageNumber).Select(p => (p.Id, p.PageNumber)).ToList();
            if (!order.SequenceEqual(cloudOrder))
            {
                // Each page moves to its zero-based place in the store's order, so pages numbered
                // 2, 5 and 9 go to positions 0, 1 and 2.
                for (var i = 0; i < order.Count; i++)
                    await pages.MovePageAsync(order[i].Id, i, ct);
            }
        }
        // Unmarks every page of this book the store held at the start, including the old ids of
        // rekeyed pages.
        db.ChangedPageIds.RemoveWhere(localIds.Contains);
        await db.SaveFromCloudAsync(ct);
    }
}
