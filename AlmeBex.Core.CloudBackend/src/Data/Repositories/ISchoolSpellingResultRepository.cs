using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace AlmeBex.Core.CloudBackend.Data.Repositories
{
    /// <summary>
    /// School spelling results for a reader, stored as one row per (reader, list, section) under
    /// that natural key, with a snapshot of per-word ratings and the scanned-paper photos in
    /// storage. Errors are handled differently across members. The reads return empty on error and
    /// GetAsync returns null on a miss. ReplaceWordsAsync and the photo upload throw, and
    /// TryDeletePhotosAsync never throws. A photo path embeds the result id, so the order is:
    /// SaveAsync to get the cloud id back, then UploadPhotoForReaderAsync, then SaveAsync again
    /// with the returned path. Only the path is stored on the row. The read URL is minted per call
    /// by GetPhotoUrlAsync and is never kept. Every member marshals to the main thread.
    /// </summary>
    public interface ISchoolSpellingResultRepository
    {
        /// <summary>
        /// Every result row for a reader (v15). Main thread only (marshals to
        /// it internally). Empty on error (logged).
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<IReadOnlyList<Models.SchoolSpellingResult>> GetForReaderAsync(
            System.Guid readerId, CancellationToken ct = default);

        /// <summary>
        /// The result rows for one of a reader's lists, keyed by section index
        /// (v15). Main thread only (marshals to it internally). Empty on error
        /// (logged).
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<IReadOnlyDictionary<int, Models.SchoolSpellingResult>> GetForBookAsync(
            System.Guid readerId, System.Guid bookId, CancellationToken ct = default);
        /// <summary>Nullable wrapper over <see cref="GetForBookAsync"/> (null on miss).</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<Models.SchoolSpellingResult?> GetAsync(
            System.Guid readerId, System.Guid bookId, int sectionIndex,
            CancellationToken ct = default);

        /// <summary>
        /// Insert-or-update the (reader, list, section) row under its natural
        /// key (v15), bumping this device's row-granular <c>updated_at</c>
        /// (conflict rule: newest). id carries the row's cloud UUID back.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<Models.SchoolSpellingResult> SaveAsync(Models.SchoolSpellingResult result,
            CancellationToken ct = default);

        /// <summary>
        /// Delete the result row (its per-word rows cascade in the database).
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task DeleteAsync(System.Guid resultId, CancellationToken ct = default);

        /// <summary>
        /// A list's per-word introductory ratings (schema v15), in word
        /// position. Main thread only. Empty on error (logged).
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<IReadOnlyList<Models.SchoolSpellingResultWord>> GetWordsAsync(
            System.Guid resultId, CancellationToken ct = default);

        /// <summary>
        /// Replace the list's per-word introductory ratings wholesale — first-
        /// ratings-only, nothing ever recomputed. The word text is a snapshot so
        /// a changed Weekly Words web list can't strand a rating (v15). Main
        /// thread only. Throws on error (hooked path never calls it).
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task ReplaceWordsAsync(System.Guid resultId, IReadOnlyList<Models.SchoolSpellingResultWord> words,
            CancellationToken ct = default);

        /// <summary>
        /// Upload one scanned paper's JPEG stills (schema v16) — one row per
        /// PDF page that holds word rows (a single photo when
        /// <paramref name="jpeg"/> is one element) — to
        /// container <c>listreview/{readerAuthUserId}/result_{resultId}_{i}.jpg</c>; the caller stores the
        /// returned path (the downsampled one, i=0) on the result row via <see cref="SaveAsync"/>.
        /// Main thread only (marshals to it internally); throws
        /// <c>InvalidOperationException</c> when not connected.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<string> UploadPhotoForReaderAsync(
            System.Guid readerAuthUserId, System.Guid resultId, byte[] jpeg,
            CancellationToken ct = default);

        /// <summary>
        /// Mint the photo's read URL — a time-limited signed URL — on demand
        /// from its path, fresh per call. Never persisted (storage spec: a
        /// minted URL can't go stale in a cache or on the row).
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<string> GetPhotoUrlAsync(string blobPath, CancellationToken ct = default);

        /// <summary>
        /// Best-effort delete of superseded photo blobs — the (re-)analysis
        /// replace path (a re-save drops the old paging layout's extra pages);
        /// never throws, null/empty paths are skipped.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task TryDeletePhotosAsync(IReadOnlyList<string> blobPaths, CancellationToken ct = default);

    }
}
