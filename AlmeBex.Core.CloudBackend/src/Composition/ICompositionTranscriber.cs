namespace AlmeBex.Core.CloudBackend.Composition;

/// <summary>
/// Server reading of handwriting pages into transcript TEXT. Separate from the
/// comprehension service on purpose: handwriting transcription runs a different model.
/// </summary>
public interface ICompositionTranscriber
{
    /// <summary>
    /// Check this before TranscribeAsync. Pages must already be in book order, because no other
    /// ordering is passed.
    /// </summary>
    bool IsConfigured { get; }

    /// <summary>JPEG pages in book order. Returns transcript text only — the pages are
    /// never returned.</summary>
    Task<CompositionTranscription> TranscribeAsync(string language, string title,
        IReadOnlyList<byte[]> jpegPages, CancellationToken ct = default);
}
