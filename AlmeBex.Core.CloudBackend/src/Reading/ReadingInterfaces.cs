namespace AlmeBex.Core.CloudBackend.Reading;

/// <summary>Saves a whole-book reading page by page.</summary>
public interface IWholeBookReadingSaver
{
    /// <summary>Saves the book's newest whole-book take as one reading session per page read.</summary>
    Task<WholeBookSaveResult> SaveAsync(Guid bookId, CancellationToken ct = default);
}

/// <summary>Cuts one page's audio out of a whole-book recording.</summary>
public interface IWholeBookAudioSlicer;

/// <summary>Readies a recording file for upload.</summary>
public interface IRecordingUploadPreparer
{
    /// <summary>The file to upload for <paramref name="path"/>: the recording itself or a smaller copy written beside it.</summary>
    Task<RecordingUploadPreparation> PrepareAsync(string path, CancellationToken ct = default);
}

/// <summary>A recording readied for upload: the original, the file to send (the same path when no copy was made) and its size in bytes.</summary>
public sealed record RecordingUploadPreparation(string OriginalPath, string UploadPath, long UploadBytes);

/// <summary>Whether each page of a whole-book save got its audio.</summary>
public enum PageAudioStatus
{
    Saved,
    MissingSlice,
    MissingWav,
}

/// <summary>Whether one page of a whole-book save was stored.</summary>
public enum PageSaveStatus
{
    Saved,
    Failed,
}

/// <summary>Whether a whole-book save kept audio at all.</summary>
public enum WholeBookAudioAvailability
{
    Available,
    Unavailable,
}
