/*
 * Immutable record that System.Text.Json fills from snake_case JSON with one flag and 24 integer
 * counts of related records, covering sessions, tests, results, purchases, refunds, licences,
 * books and other members. A field missing from the JSON leaves its count at zero, or HasAppUser
 * at false, so a partial payload reads as less content rather than failing. IsEmpty folds every
 * field into a single check.
 */
using System.Text.Json.Serialization;

namespace AlmeBex.Licensing.Contracts;

public sealed record DuplicateAccountContent
{
    [JsonPropertyName("has_app_user")]
    public bool HasAppUser { get; init; }

    [JsonPropertyName("reading_sessions")]
    public int ReadingSessions { get; init; }

    [JsonPropertyName("spelling_sessions")]
    public int SpellingSessions { get; init; }

    [JsonPropertyName("flashcard_sessions")]
    public int FlashcardSessions { get; init; }

    [JsonPropertyName("word_list_tests")]
    public int WordListTests { get; init; }

    [JsonPropertyName("game_results")]
    public int GameResults { get; init; }

    [JsonPropertyName("worksheet_sessions")]
    public int WorksheetSessions { get; init; }

    [JsonPropertyName("composition_attempts")]
    public int CompositionAttempts { get; init; }

    [JsonPropertyName("listening_sessions")]
    public int ListeningSessions { get; init; }

    [JsonPropertyName("oral_sessions")]
    public int OralSessions { get; init; }

    [JsonPropertyName("recall_check_runs")]
    public int RecallCheckRuns { get; init; }

    [JsonPropertyName("school_spelling_results")]
    public int SchoolSpellingResults { get; init; }

    [JsonPropertyName("assessment_marks")]
    public int AssessmentMarks { get; init; }

    [JsonPropertyName("reader_notes")]
    public int ReaderNotes { get; init; }

    [JsonPropertyName("assignments")]
    public int Assignments { get; init; }

    [JsonPropertyName("teacher_reader_captions")]
    public int TeacherReaderCaptions { get; init; }

    [JsonPropertyName("spelling_section_dates")]
    public int SpellingSectionDates { get; init; }

    [JsonPropertyName("paynow_purchases")]
    public int PaynowPurchases { get; init; }

    [JsonPropertyName("subscription_refunds")]
    public int SubscriptionRefunds { get; init; }

    [JsonPropertyName("refund_requests")]
    public int RefundRequests { get; init; }

    [JsonPropertyName("live_licences")]
    public int LiveLicences { get; init; }

    [JsonPropertyName("lapsed_licences")]
    public int LapsedLicences { get; init; }

    [JsonPropertyName("own_books")]
    public int OwnBooks { get; init; }

    [JsonPropertyName("seeded_books")]
    public int SeededBooks { get; init; }

    [JsonPropertyName("other_members")]
    public int OtherMembers { get; init; }

    /// <summary>
    /// JsonIgnore keeps this computed flag out of serialized output. It is true only when
    /// HasAppUser is false and all 24 counts equal zero, so a single nonzero count, even a negative
    /// one, makes it false: HasAppUser false with SeededBooks at 3 gives false. A field added to
    /// the record is left out of this check unless it is also added to the chain below.
    /// </summary>
    [JsonIgnore]
    public bool IsEmpty =>
        !HasAppUser
        && ReadingSessions == 0 && SpellingSessions == 0 && FlashcardSessions == 0
        && WordListTests == 0 && GameResults == 0 && WorksheetSessions == 0
        && CompositionAttempts == 0 && ListeningSessions == 0 && OralSessions == 0
        && RecallCheckRuns == 0 && SchoolSpellingResults == 0 && AssessmentMarks == 0
        && ReaderNotes == 0 && Assignments == 0 && TeacherReaderCaptions == 0
        && SpellingSectionDates == 0 && PaynowPurchases == 0 && SubscriptionRefunds == 0
        && RefundRequests == 0 && LiveLicences == 0 && LapsedLicences == 0
        && OwnBooks == 0 && SeededBooks == 0 && OtherMembers == 0;
}
