using System.Runtime.CompilerServices;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// Per-family themed-scene video clips for Oral English's video mode (spec/tutor/
/// video.plan.md). Caller-uploaded clips land in Supabase Storage's `oral-video`
/// bucket under `{family_id}/{uuid}.mp4` with metadata mirrored into
/// `oral_video_clips`. Read-side returns signed Storage URLs that AVPlayer /
/// ExoPlayer can stream directly.
/// </summary>
public interface IOralVideoRepository
{
    /// <summary>List the current family's uploaded video clips, newest first.
    /// RLS scopes the query to the caller's family.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<OralVideoClip>> GetForFamilyAsync(CancellationToken ct = default);

    /// <summary>
    /// Upload a local video file as a new themed-scene clip. Two-step:
    /// (1) POST the binary to `/storage/v1/object/oral-video/{family_id}/{uuid}.mp4`,
    /// (2) INSERT a metadata row into `oral_video_clips` with the storage path.
    /// On metadata-insert failure the orphan storage object is removed before
    /// the exception propagates so the bucket stays consistent with the table.
    /// </summary>
    /// <param name="localPath">Path to the .mp4 file on disk (gallery-picked,
    /// usually ≤ 30 s, AVAssetExportPresetHighestQuality on iOS).</param>
    /// <param name="title">Display title in the gallery grid (≤ 80 chars).</param>
    /// <param name="description">Short blurb shown beneath the title (≤ 280 chars).</param>
    /// <param name="durationMs">Clip length, as measured by the picker's AVAsset.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<OralVideoClip> AddAsync(string localPath, string title, string description,
        int durationMs, CancellationToken ct = default);

    /// <summary>
    /// Remove the metadata row + the storage object. Metadata first (so the
    /// gallery stops listing the clip), then the orphan storage object. If
    /// the storage delete fails after the row is gone, the bytes are stranded
    /// but no UI surface lists them — acceptable for v1.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task DeleteAsync(Guid clipId, CancellationToken ct = default);

    /// <summary>
    /// Returns a local file URI for <paramref name="clip"/>, downloading the
    /// signed URL into <paramref name="cacheFolder"/> on first access. Cache
    /// key is the clip's id + the URL's immutable upload-path segment, so a
    /// re-upload at the same id flips the bucket URL and busts the cache.
    /// AVPlayer / ExoPlayer can't stream a bearer-gated Storage URL directly
    /// (mirrors the same constraint <see cref="IPdfBlobCache"/> handles for
    /// catalog-book PDFs).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<string> GetLocalFileAsync(OralVideoClip clip, string cacheFolder,
        CancellationToken ct = default);
}
