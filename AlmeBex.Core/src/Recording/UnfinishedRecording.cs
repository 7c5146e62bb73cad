using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace AlmeBex.Core.Recording;

/// <summary>One outstanding recording and the metadata kept with it in its sidecar.</summary>
public sealed record UnfinishedRecording
{
    /// <summary>JSON field names of the sidecar format, used by the property
    /// declarations <see cref="System.Text.Json.JsonSerializer"/> writes by.</summary>
    public static class Fields
    {
        /// <summary>
        /// These strings are the names stored on disk. Changing one stops existing sidecars from
        /// filling that property on read, so it takes its default.
        /// </summary>
        public const string AudioFileName = "audioFile";
        public const string UserId = "userId";
        public const string BookId = "bookId";
        public const string BookTitle = "bookTitle";
        public const string Mode = "mode";
        public const string PageNumber = "pageNumber";
        public const string CapturedAt = "capturedAt";
        public const string AppVersion = "appVersion";
        /// <summary>
        /// This wire name differs from the property name SavedPageNumbers, so renaming either must
        /// keep the pair in step.
        /// </summary>
        public const string SavedPages = "savedPages";
        public const string TurnedFromPage = "turnedFromPage";
        public const string TurnedToPage = "turnedToPage";
        public const string CaptureId = "captureId";
        public const string TakeStartedAt = "takeStartedAt";
        /// <summary>
        /// Maps to SavedPageScores. Its int keys are written as JSON property-name strings, so page
        /// 3 scored 0.92 appears as "3": 0.92.
        /// </summary>
        public const string SavedScores = "savedScores";
        /// <summary>
        /// Maps to NoMatchTextFingerprint.
        /// </summary>
        public const string NoMatchText = "noMatchText";
        public const string Transcript = "transcript";
    }

    /// <summary>File name of the recording's audio, kept instead of a full path.</summary>
    [JsonPropertyName(Fields.AudioFileName)]
    public string AudioFileName { get; init; } = "";

    /// <summary>
    /// A sidecar without this field reads as Guid.Empty instead of failing.
    /// </summary>
    [JsonPropertyName(Fields.UserId)]
    public Guid UserId { get; init; }

    /// <summary>
    /// <see langword="null"/> for a free-recording take, which has no book yet.
    /// </summary>
    [JsonPropertyName(Fields.BookId)]
    public Guid? BookId { get; init; }

    /// <summary>
    /// Title of the book the take was recorded for.
    /// </summary>
    [JsonPropertyName(Fields.BookTitle)]
    public string BookTitle { get; init; } = "";

    /// <summary>Which kind of take this was, as its storage name.</summary>
    [JsonPropertyName(Fields.Mode)]
    public string Mode { get; init; } = "";

    /// <summary>
    /// Single-page mode only: which page this was being recorded for.
    /// </summary>
    [JsonPropertyName(Fields.PageNumber)]
    public int? PageNumber { get; init; }

    /// <summary>
    /// A missing capturedAt reads as default(DateTimeOffset) instead of failing.
    /// </summary>
    [JsonPropertyName(Fields.CapturedAt)]
    public DateTimeOffset CapturedAt { get; init; }

    /// <summary>
    /// The version of the app that made this take.
    /// </summary>
    [JsonPropertyName(Fields.AppVersion)]
    public string AppVersion { get; init; } = "";

    /// <summary>
    /// The page numbers the recorder had already filed when the take failed.
    /// </summary>
    [JsonPropertyName(Fields.SavedPages)]
    public IReadOnlyList<int> SavedPageNumbers { get; init; } = Array.Empty<int>();

    /// <summary>
    /// The page being shown when the take ended, if known.
    /// </summary>
    [JsonPropertyName(Fields.TurnedFromPage)]
    public int? TurnedFromPage { get; init; }

    /// <summary>
    /// The page the book advanced to when the take ended, if known.
    /// </summary>
    [JsonPropertyName(Fields.TurnedToPage)]
    public int? TurnedToPage { get; init; }

    /// <summary>
    /// The capture the saved pages were filed under, if known.
    /// </summary>
    [JsonPropertyName(Fields.CaptureId)]
    public Guid? CaptureId { get; init; }

    /// <summary>
    /// When the take started, if known.
    /// </summary>
    [JsonPropertyName(Fields.TakeStartedAt)]
    public DateTimeOffset? TakeStartedAt { get; init; }

    /// <summary>
    /// The match confidence for each saved page, keyed by page number.
    /// </summary>
    [JsonPropertyName(Fields.SavedScores)]
    public IReadOnlyDictionary<int, double> SavedPageScores { get; init; } = new Dictionary<int, double>();

    /// <summary>
    /// Fingerprint of the last text in this take that matched no page, if any.
    /// </summary>
    [JsonPropertyName(Fields.NoMatchText)]
    public string? NoMatchTextFingerprint { get; init; }

    /// <summary>
    /// The transcription already done for this take, if any.
    /// </summary>
    [JsonPropertyName(Fields.Transcript)]
    public CachedTranscript? Transcript { get; init; }

    /// <summary>
    /// Full path of the audio file. Not serialized.
    /// </summary>
    [JsonIgnore]
    public string AudioPath { get; init; } = "";

    /// <summary>Full path of the sidecar itself (never in its own wire format).</summary>
    [JsonIgnore]
    public string SidecarPath { get; init; } = "";

    /// <summary>
    /// <c>true</c> when the named book no longer exists in this profile.
    /// </summary>
    [JsonIgnore]
    public bool IsOrphan { get; init; }

    /// <summary>
    /// <c>true</c> when this is a whole-book take.
    /// </summary>
    [JsonIgnore]
    public bool IsWholeBook { get; init; }

    /// <summary>
    /// <c>true</c> when part of the take has already been saved.
    /// </summary>
    [JsonIgnore]
    public bool IsPartlySaved { get; init; }

    /// <summary>
    /// System.Text.Json creates the record through this constructor and then sets the init
    /// properties, so any field absent from the sidecar keeps its initializer. The JsonIgnore
    /// properties are never read, so a loaded record starts with empty paths and every flag false.
    /// </summary>
    public UnfinishedRecording()
    {
    }
}
