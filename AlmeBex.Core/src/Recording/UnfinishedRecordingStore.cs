/*
 * Removes the files kept for an unfinished recording in one folder, which the constructor creates.
 * Discard deletes the audio and the sidecar, while Clear deletes only the sidecar. Both go through
 * DeleteFile, which skips empty paths and logs IO or permission failures instead of throwing.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using AlmeBex.Core.Models;
using AlmeBex.Core.Services;

namespace AlmeBex.Core.Recording;

public sealed class UnfinishedRecordingStore : IUnfinishedRecordingStore
{
    public const int RetentionDays = 14;

    public const string FilePrefix = "unfinished_";

    private readonly string folder;
    private readonly ILogger logger;

    public UnfinishedRecordingStore(string folder, ILogger? logger = null)
    {
        this.folder = folder;
        this.logger = logger ?? NullLogger.Instance;
        // CreateDirectory does nothing when the folder already exists, so building several stores
        // over one folder is harmless.
        Directory.CreateDirectory(folder);
    }

    public UnfinishedRecordingStore(ILogger<UnfinishedRecordingStore>? logger = null)
        : this(LocalPaths.UnfinishedRecordings, logger)
    {
    }

    public string Folder => folder;

    /// <summary>Deletes the recording's audio file and its sidecar.</summary>
    public void Discard(UnfinishedRecording recording)
    {
        DeleteFile(recording.AudioPath);
        DeleteFile(recording.SidecarPath);
    }

    /// <summary>Deletes only the sidecar, so the take is no longer offered; the audio stays on disk.</summary>
    public void Clear(UnfinishedRecording? recording)
    {
        if (recording is not null)
            DeleteFile(recording.SidecarPath);
    }

    private void DeleteFile(string path)
    {
        // Paths default to an empty string, and File.Delete would throw ArgumentException on it.
        if (string.IsNullOrEmpty(path))
            return;
        try
        {
            // File.Delete does not throw for a missing file, so Discard or Clear can repeat on a
            // half-removed recording.
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and permission errors are caught here; any other exception still reaches the
            // caller.
            logger.LogWarning(ex, "Unfinished recording: could not delete {Path}", path);
        }
    }
}
