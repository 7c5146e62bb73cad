/*
 * Defines the records passed around when a whole-book reading is saved: a request carrying the
 * pages, transcript and recording, a per-page outcome, and a progress report. The request's
 * optional init properties carry aligner options, a start time, page numbers to skip and a capture
 * id. Each outcome exposes flags derived from its audio status, partial-read record and save
 * status.
 */
using Microsoft.EntityFrameworkCore;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Connectivity;
using AlmeBex.Core.CloudBackend.Data;
using AlmeBex.Core.CloudBackend.Data.LocalMirror;
using AlmeBex.Core.CloudBackend.Data.Sync;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Models;
using AlmeBex.Core.Services;

namespace AlmeBex.Core.CloudBackend.Reading;

public sealed record WholeBookSaveRequest(
    Guid UserId,
    Guid BookId,
    IReadOnlyList<WholeBookPage> Pages,
    string Language,
    TranscriptResult Transcript,
    string RecordingPath,
    TimeSpan RecordingDuration,
    SessionMode Mode = SessionMode.PostHoc,
    string? DeviceName = null,
    string? AppVersion = null,
    string? AnalysisAppVersion = null)
{
    public WholeBookAlignerOptions? AlignerOptions { get; init; }
    public DateTimeOffset? StartedAt { get; init; }
    public IReadOnlySet<int>? SkipPageNumbers { get; init; }
    public Guid? CaptureId { get; init; }
}

public sealed record PageSaveOutcome(
    int PageNumber,
    PageSaveStatus Status,
    Guid? SessionId,
    PageAudioStatus AudioStatus,
    double ScorePct,
    string? Error = null,
    PartialPageRead? PartialRead = null)
{
    /// <summary>
    /// Both a missing slice and a missing WAV count as missing audio; every other audio status
    /// counts as present.
    /// </summary>
    public bool IsMissingAudio => AudioStatus is PageAudioStatus.MissingSlice or PageAudioStatus.MissingWav;
    /// <summary>
    /// A page counts as partially read exactly when a partial-read record is attached.
    /// </summary>
    public bool IsPartialRead => PartialRead is not null;

    public bool Saved => Status == PageSaveStatus.Saved;

    /// <summary>The share of the page that was read: all of it unless the read was partial.</summary>
    public double Coverage => PartialRead?.AttemptedFraction ?? 1.0;
}

public sealed record WholeBookSaveProgress(int PageNumber, int Completed, int Total);
