using AlmeBex.Core.Models;
using AlmeBex.Core.Services;

namespace AlmeBex.Services;

/// <summary>
/// Options handed to <see cref="IAsrService.StartLiveSessionAsync"/>. Both are
/// optional: a null language falls back to the engine's default tag, and a
/// null record path means the engine takes no audio recording of its own
/// while capturing (the Recording Studio already saves its own wav).
/// </summary>
public sealed class LiveAsrOptions
{
    /// <summary>
    /// Init-only, like RecordToPath, so both are fixed once the options are built and handed to
    /// StartLiveSession.
    /// </summary>
    public string? Language { get; init; }
    /// <summary>
    /// Leave null when the caller saves its own audio, so the same capture isn't written twice.
    /// </summary>
    public string? RecordToPath { get; init; }
    /// <summary>
    /// True to receive unstable hypotheses as the child speaks, not only stable ones.
    /// </summary>
    public bool InterimResults { get; init; }
}

/// <summary>
/// One update from a live recognition session. Mirrors the engine's raw
/// hypothesis events: the growing transcription of the current utterance
/// (restating audio the engine already decoded is expected) and whether
/// this text is now final for that audio.
/// </summary>
public sealed class LiveTranscriptUpdate
{
    /// <summary>
    /// Defaults to empty so handlers never see null. Each update may restate audio already decoded,
    /// so replace the shown caption rather than appending to it.
    /// </summary>
    public string Text { get; init; } = "";
    /// <summary>
    /// False means a later update may still revise this text; true means it is final for that
    /// audio.
    /// </summary>
    public bool IsStable { get; init; }
}

/// <summary>
/// An open live-recognition session: audio in through <see cref="AlmeBex.Audio.AudioCapture"/>,
/// transcription out as it is decoded. Stop or dispose ends it — both close the
/// engine's stream and release the model runtime. The session's platform layer
/// owns pacing the capture and forwarding its chunks; nothing else touches the
/// capture directly for the session's lifetime.
/// </summary>
public interface ILiveAsrSession : IAsyncDisposable
{
    /// <summary>
    /// A hypothesis arrived. Fires per utterance-version on the platform's UI
    /// context, same as <see cref="Failed"/> — toolkit code may touch it
    /// directly.
    /// </summary>
    event EventHandler<LiveTranscriptUpdate>? TranscriptUpdated;

    /// <summary>
    /// The engine faulted mid-session — the stream is closed and this session
    /// done, but the service's runtime stays up. The reason mirrors the
    /// classified one-shot failures; the UI can surface it or simply hide its
    /// live caption, since the final transcript still comes from the start.
    /// </summary>
    event EventHandler<LiveRecognitionFailure>? Failed;

    /// <summary>The failure that ended the session, if one did; stays set after <see cref="Failed"/> fired.</summary>
    LiveRecognitionFailure? Failure { get; }

    /// <summary>
    /// Stops accepting audio, flushes the trailing frame, and returns the
    /// final transcript — exactly what <see cref="IAsrService.TranscribeAsync"/> would have
    /// produced for the same audio. Call once, after the last chunk is fed;
    /// the session is not reusable afterwards.
    /// </summary>
    Task<TranscriptResult> StopAsync();
}
