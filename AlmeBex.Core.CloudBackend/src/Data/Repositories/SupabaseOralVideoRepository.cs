using System.Buffers;
using System.Text.Json.Serialization;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using Supabase.Postgrest.Responses;
using Microsoft.Extensions.Logging;
using Supabase;
using Supabase.Postgrest;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Blob;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// Persisted metadata row for a single oral-lesson video clip.
/// </summary>
public sealed class OralVideoClip
{
    /// <summary>Id column.</summary>
    public Guid Id { get; set; }

    /// <summary>Family id column.</summary>
    public Guid FamilyId { get; set; }

    /// <summary>Created by column; nullable.</summary>
    public Guid? CreatedBy { get; set; }

    /// <summary>Blob path of the stored video.</summary>
    public string BlobPath { get; set; } = string.Empty;

    /// <summary>Title; defaults to the file name.</summary>
    public string? Title { get; set; }

    /// <summary>Optional description.</summary>
    public string? Description { get; set; }

    /// <summary>Duration in milliseconds.</summary>
    public int DurationMs { get; set; }

    /// <summary>Size in bytes.</summary>
    public long SizeBytes { get; set; }

    /// <summary>Content type.</summary>
    public string ContentType { get; set; } = "video/mp4";

    /// <summary>Creation timestamp.</summary>
    public DateTimeOffset CreatedAt { get; set; }
}

/// <summary>
/// Postgrest mapping for <c>oral_video_clips</c>. Column names follow the table's
/// snake_case definition.
/// </summary>
[Table("oral_video_clips")]
internal class SupabaseOralVideoClipRow
    : BaseModel
{
    /// <summary>Id primary key.</summary>
    [PrimaryKey("id", false)]
    public Guid Id { get; set; }

    /// <summary>Family id column.</summary>
    [Column("family_id", JsonIgnoreCondition.Never, false, false)]
    public Guid FamilyId { get; set; }

    /// <summary>Created by column; nullable.</summary>
    [Column("created_by", JsonIgnoreCondition.Never, false, false)]
    public Guid? CreatedBy { get; set; }

    /// <summary>Blob path of the stored video.</summary>
    [Column("blob_path", JsonIgnoreCondition.Never, false, false)]
    public string BlobPath { get; set; } = string.Empty;

    /// <summary>Title; defaults to the file name.</summary>
    [Column("title", JsonIgnoreCondition.Never, false, false)]
    public string? Title { get; set; }

    /// <summary>Optional description.</summary>
    [Column("description", JsonIgnoreCondition.Never, false, false)]
    public string? Description { get; set; }

    /// <summary>Duration in milliseconds.</summary>
    [Column("duration_ms", JsonIgnoreCondition.Never, false, false)]
    public int DurationMs { get; set; }

    /// <summary>Size in bytes.</summary>
    [Column("size_bytes", JsonIgnoreCondition.Never, false, false)]
    public long SizeBytes { get; set; }

    /// <summary>Content type.</summary>
    [Column("content_type", JsonIgnoreCondition.Never, false, false)]
    public string ContentType { get; set; } = "video/mp4";

    /// <summary>Creation timestamp.</summary>
    [Column("created_at", JsonIgnoreCondition.Never, false, false)]
    public DateTimeOffset CreatedAt { get; set; }

    /// <summary>Maps the row onto the domain model.</summary>
    internal OralVideoClip ToDomain()
        => new()
        {
            Id = Id,
            FamilyId = FamilyId,
            CreatedBy = CreatedBy,
            BlobPath = BlobPath,
            Title = Title,
            Description = Description,
            DurationMs = DurationMs,
            SizeBytes = SizeBytes,
            ContentType = ContentType,
            CreatedAt = CreatedAt,
        };
}

/// <summary>
/// supabase-csharp wrapper for oral-lesson video clip metadata and the clip payloads
/// kept in blob storage.
/// </summary>
public sealed class SupabaseOralVideoRepository
    : IOralVideoRepository
{
    private Supabase.Client supabase;
    private IAuthService auth;
    private IBlobStorageService blob;
    private ILogger<SupabaseOralVideoRepository> logger;

    /// <summary>Constructor; wires the Supabase client, auth context, blob service, and logger.</summary>
    public SupabaseOralVideoRepository(
        Supabase.Client supabase,
        IAuthService auth,
        IBlobStorageService blob,
        ILogger<SupabaseOralVideoRepository> logger)
    {
        this.supabase = supabase;
        this.auth = auth;
        this.blob = blob;
        this.logger = logger;
    }

    // --------- Write -----------

    /// <summary>
    /// Uploads the local file to blob storage and records one row in
    /// <c>oral_video_clips</c>. The title defaults to the file name when the caller
    /// does not provide a more human-readable value.
    /// </summary>
    public async Task<OralVideoClip> AddAsync(
        string localPath,
        string? title,
        string? description,
        int durationMs,
        CancellationToken ct = default)
    {
        // Every clip is filed under the signed-in family, so nothing is read or uploaded without
        // one.
        if (auth.Uid is not Guid familyId)
        {
            throw new InvalidOperationException("OralVideoRepository: no signed-in user");
        }

        // A path ending in a separator, such as "videos/", yields an empty file name and stops
        // here.
        var fileName = Path.GetFileName(localPath);
        if (string.IsNullOrWhiteSpace(fileName))
        {
            throw new InvalidOperationException("OralVideoRepository: local path has no filename");
        }

        // Matching is case-insensitive, so "clip.MOV" maps to video/quicktime. Any other
        // extension, or none, falls back to video/mp4.
        var contentType = Path.GetExtension(fileName).ToLowerInvariant() switch
        {
            ".mov" => "video/quicktime",
            ".webm" => "video/webm",
            ".mkv" => "video/x-matroska",
            _ => "video/mp4",
        };
        // Size is read from disk before anything is uploaded, so a missing file throws here with
        // nothing stored.
        var sizeBytes = new FileInfo(localPath).Length;

        string blobPath;
        await using (var stream = File.OpenRead(localPath))
        {
            // The stored path is the one UploadAsync returns, not the requested one. The requested
            // name is a fresh 32-hex-digit id plus the original extension, so uploading the same
            // file twice never reuses a path.
            blobPath = await blob.UploadAsync(
                $"oral_video_clips/{familyId}/{Guid.NewGuid():N}{Path.GetExtension(fileName)}",
                stream,
                contentType,
                ct);
        }

        // Id is left unset because the primary key is marked not to be inserted. The id comes back
        // in the returned row.
        var upload = new SupabaseOralVideoClipRow
        {
            FamilyId = familyId,
            CreatedBy = auth.CurrentUserId,
            BlobPath = blobPath,
            Title = string.IsNullOrWhiteSpace(title) ? Path.GetFileNameWithoutExtension(fileName) : title,
            Description = description,
            DurationMs = durationMs,
            SizeBytes = sizeBytes,
            ContentType = contentType,
            CreatedAt = DateTimeOffset.UtcNow,
        };

        var created = await Task.Run(
                () => supabase.From<SupabaseOralVideoClipRow>().Insert(upload, cancellationToken: ct),
                ct);

        var row = created.Model
            ?? throw new InvalidOperationException("OralVideoRepository: insert returned no row");
        return row.ToDomain();
    }

    /// <summary>
    /// Hard-deletes the metadata row. Callers clean the local cache separately.
    /// </summary>
    public async Task DeleteAsync(Guid clipId, CancellationToken ct = default)
    {
        // Only the metadata row is removed. The blob at BlobPath is not touched here, and an id
        // with no matching row deletes nothing.
        await Task.Run(
                () => supabase
                    .From<SupabaseOralVideoClipRow>()
                    .Where(m => m.Id == clipId)
                    .Delete(cancellationToken: ct),
                ct);
    }

    /// <summary>
    /// Lists the newest rows first so the UI can show recent clips without needing
    /// another sort step on the client.
    /// </summary>
    public async Task<IReadOnlyList<OralVideoClip>> GetForFamilyAsync(CancellationToken ct = default)
    {
        // Only the newest 500 rows are returned. Older ones are not reachable through this method.
        var clip = await Task.Run(
                () => supabase
                    .From<SupabaseOralVideoClipRow>()
                    .Order(m => m.CreatedAt, Supabase.Postgrest.Constants.Ordering.Descending)
                    .Limit(500)
                    .Get(ct),
                ct);

        return clip.Models.Select(m => m.ToDomain()).ToList();
    }

    /// <summary>
    /// Resolves the destination path in the cache folder, removes any stale previous
    /// copy, and streams the blob payload into it. Returns the absolute local path.
    /// </summary>
    public async Task<string> GetLocalFileAsync(
        OralVideoClip clip,
        string cacheFolder,
        CancellationToken ct = default)
    {
        var downloadFolder = Path.Combine(cacheFolder, "oral_video_clips");
        // This is a no-op when the folder already exists.
        Directory.CreateDirectory(downloadFolder);

        // The cache file is named by clip id alone, with .mp4 whatever ContentType says, so every
        // download of one clip lands on the same file.
        var destination = Path.Combine(downloadFolder, clip.Id + ".mp4");

        // The old copy is removed before the blob is requested, so if the download then fails, no
        // cached file is left for this clip.
        if (File.Exists(destination))
        {
            File.Delete(destination);
        }

        // The stream is fetched before the file is created, so a failed download never leaves an
        // empty file behind.
        var stream = await blob.DownloadAsync(clip.BlobPath, ct);
        await using (stream)
        {
            await using (var file = File.Create(destination))
            {
                await stream.CopyToAsync(file, ct);
            }
        }

        return destination;
    }
}
