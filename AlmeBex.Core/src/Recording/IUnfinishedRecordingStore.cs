namespace AlmeBex.Core.Recording;

/// <summary>Recordings kept after a crash or interruption, until analysed or discarded.</summary>
public interface IUnfinishedRecordingStore
{
    string Folder { get; }

    void Discard(UnfinishedRecording recording);

    /// <summary>Forgets the recording: its sidecar goes, its audio file stays.</summary>
    void Clear(UnfinishedRecording? recording);
}
