using Microsoft.EntityFrameworkCore;
using AlmeBex.Cloud;
using AlmeBex.Core.Data;

namespace AlmeBex.Helpers;

/// <summary>Writes text read off page photos to a book's pages, by photo.</summary>
public static class OcrPageWriter
{
    /// <summary>
    /// Each page whose photo is a key gets that text (its pinyin cleared, no longer checked by a person),
    /// then the book is synced.
    /// </summary>
    public static async Task WriteAsync(EditorStore db, Guid bookId, IReadOnlyDictionary<string, string?> ocrByUri, EditorCloudSync cloud)
    {
        var rows = await db.BookPages.Where(p => p.BookId == bookId && p.ImageUri != null).ToListAsync();
        foreach (var row in rows)
        {
            if (!ocrByUri.TryGetValue(row.ImageUri!, out var text)) continue;
            row.OcrText = text;
            row.Pinyin = [];
            row.IsHumanVerified = false;
            row.ModifiedAt = DateTime.UtcNow;
        }
        await db.SaveChangesAsync();
        await cloud.SyncAsync(forceFull: true);
    }
}
