using System.Text.Json.Serialization;

namespace AlmeBex.Licensing.Contracts;

/// <summary>
/// One refund request from both sides — a client that knows it'll soon exceed its seat cap
/// (<see cref="Rail"/>=stripe) or needs an offline refund recorded (<see cref="Rail"/>=offline_refund),
/// and what the operator decided:
/// pending/approved/rejected. Source of both the member-facing "Refund requests" list and the
/// operator console queue; <see cref="WaitingHours"/> lets the operator spot stale pendings.
/// </summary>
public sealed record RefundRequestRow
{
    [JsonPropertyName("request_id")]
    public required Guid RequestId { get; init; }
    /// <summary>
    /// System.Text.Json honours required, so a payload that omits family_id fails to deserialize
    /// while an explicit null is accepted. The same holds for every required nullable property in
    /// these records.
    /// </summary>
    [JsonPropertyName("family_id")]
    public required Guid? FamilyId { get; init; }
    [JsonPropertyName("family_name")]
    public required string? FamilyName { get; init; }
    [JsonPropertyName("requested_by_name")]
    public required string RequestedByName { get; init; }
    [JsonPropertyName("requested_at")]
    public required DateTimeOffset RequestedAt { get; init; }
    [JsonPropertyName("payment_intent_id")]
    public required string PaymentIntentId { get; init; }
    /// <summary>The charged amount — null for offline_refund requests, removing the operator's Stripe cost-estimation burden for that rail.</summary>
    [JsonPropertyName("amount")]
    public required decimal? Amount { get; init; }
    [JsonPropertyName("currency")]
    public required string? Currency { get; init; }
    /// <summary>Which refund rail this request is for: "stripe" or "offline_refund".</summary>
    [JsonPropertyName("rail")]
    public required string Rail { get; init; }
    /// <summary>The client's stated reason — only populated on offline_refund requests (the operator's decision note is a separate dialog).</summary>
    [JsonPropertyName("reason")]
    public required string? Reason { get; init; }
    [JsonPropertyName("status")]
    public required string Status { get; init; }
    [JsonPropertyName("decided_at")]
    public required DateTimeOffset? DecidedAt { get; init; }
    [JsonPropertyName("decision_note")]
    public required string? DecisionNote { get; init; }
    /// <summary>Computed in SQL so the console never refetches for it.</summary>
    [JsonPropertyName("waiting_hours")]
    public required decimal WaitingHours { get; init; }
}

/// <summary>
/// One person's usage counts. Reading, spelling, wordlist and app opens each appear twice, once in
/// the plain field and once in its all-time field.
/// </summary>
public sealed record UsagePersonRow
{
    [JsonPropertyName("user_id")]
    public required Guid UserId { get; init; }
    [JsonPropertyName("display_name")]
    public required string DisplayName { get; init; }
    [JsonPropertyName("role")]
    public required string Role { get; init; }
    [JsonPropertyName("family_id")]
    public required Guid? FamilyId { get; init; }
    [JsonPropertyName("family_name")]
    public required string? FamilyName { get; init; }
    [JsonPropertyName("reading_sessions")]
    public required long ReadingSessions { get; init; }
    [JsonPropertyName("spelling_sessions")]
    public required long SpellingSessions { get; init; }
    [JsonPropertyName("wordlist_sessions")]
    public required long WordlistSessions { get; init; }
    [JsonPropertyName("app_opens")]
    public required long AppOpens { get; init; }
    /// <summary>App opens that came from an in-app return rather than a cold open.</summary>
    [JsonPropertyName("idle_opens")]
    public required long IdleOpens { get; init; }
    [JsonPropertyName("reading_all_time")]
    public required long ReadingAllTime { get; init; }
    [JsonPropertyName("spelling_all_time")]
    public required long SpellingAllTime { get; init; }
    [JsonPropertyName("wordlist_all_time")]
    public required long WordlistAllTime { get; init; }
    [JsonPropertyName("app_opens_all_time")]
    public required long AppOpensAllTime { get; init; }
    [JsonPropertyName("last_active_at")]
    public required DateTimeOffset? LastActiveAt { get; init; }
    /// <summary>
    /// JsonIgnore keeps both totals out of the JSON. They are not required either, so a
    /// deserialized row always carries zero here until code sets them with an initializer or a with
    /// expression.
    /// </summary>
    [JsonIgnore]
    public long TotalSessions { get; init; }
    [JsonIgnore]
    public long TotalSessionsAllTime { get; init; }
}

/// <summary>
/// One family's always-shown leftovers card — rows that neither member nor mover move
/// choices reach, so the admin always has a way to dissolve any family:
/// spare user_event_all rows, own quarantine-family books, support entries, and a
/// breakdown of why <see cref="AutoDeletable"/> is false when it is (empty when true,
/// including the "already deleted" case the parent card reports instead). The parent card omits this card entirely when its own
/// <c>disposable</c> flag — no members, no mover books, no interfering leftovers — is true
/// (LicensingService.ClassifyLeftoversCardAsync), so the card is
/// null exactly when it wouldn't have appeared; <c>AutoDeletable</c> stays (it still agrees
/// with the pre-rename <c>no_leftovers</c> semantics the dissolving loop reads).
/// </summary>
public sealed record FamilyLeftoversRow
{
    [JsonPropertyName("members")]
    public required int Members { get; init; }
    [JsonPropertyName("books")]
    public required int Books { get; init; }
    [JsonPropertyName("own_books")]
    public required int OwnBooks { get; init; }
    /// <summary>
    /// Record equality compares this dictionary by reference, so two rows with the same blocker
    /// counts held in separate dictionaries are not equal.
    /// </summary>
    [JsonPropertyName("blockers")]
    public required Dictionary<string, int> Blockers { get; init; }
    [JsonPropertyName("auto_deletable")]
    public required bool AutoDeletable { get; init; }
    /// <summary>No members, no mover books, no web-service data. Differs from <see cref="AutoDeletable"/> only on support-entry-only families, whose rows it still covers.</summary>
    [JsonPropertyName("disposable")]
    public required bool Disposable { get; init; }
    /// <summary>Human-readable, in force only when disposable is false — why the card shows (empty when disposable; the blockers breakdown covers the dissolve-on-switch case too).</summary>
    [JsonPropertyName("not_disposable_because")]
    public required string NotDisposableBecause { get; init; }
}

/// <summary>
/// One departing settled-default user's move preview — exact counts for what moving them would move or
/// remove, before the owner confirms. Only routine collaboration records appear in the breakdown (always the full
/// count) — support grants and limits are never collaboration data, and identity/settings rows are one-row-per-user
/// maintained state.
/// </summary>
public sealed record UserMovePreviewRow
{
    [JsonPropertyName("user_id")]
    public required Guid UserId { get; init; }
    [JsonPropertyName("display_name")]
    public required string DisplayName { get; init; }
    [JsonPropertyName("current_role")]
    public required string CurrentRole { get; init; }
    /// <summary>
    /// Unlike the refund and usage rows, the source and target family ids here are non-nullable, so
    /// a JSON null for either one fails to deserialize.
    /// </summary>
    [JsonPropertyName("source_family_id")]
    public required Guid SourceFamilyId { get; init; }
    [JsonPropertyName("source_family_name")]
    public required string SourceFamilyName { get; init; }
    [JsonPropertyName("target_family_id")]
    public required Guid TargetFamilyId { get; init; }
    [JsonPropertyName("target_family_name")]
    public required string TargetFamilyName { get; init; }
    [JsonPropertyName("is_last_member")]
    public required bool IsLastMember { get; init; }
    [JsonPropertyName("target_seats_allocated")]
    public required int TargetSeatsAllocated { get; init; }
    [JsonPropertyName("target_members_after")]
    public required int TargetMembersAfter { get; init; }
    /// <summary>Books with a moving reference — a moving event mentions the book, or the book itself is their personal default.</summary>
    [JsonPropertyName("books_moving")]
    public required int BooksMoving { get; init; }
    [JsonPropertyName("books_staying")]
    public required int BooksStaying { get; init; }
    /// <summary>
    /// These counts are int, so a JSON number outside the int range fails deserialization instead
    /// of wrapping.
    /// </summary>
    [JsonPropertyName("reading_sessions")]
    public required int ReadingSessions { get; init; }
    [JsonPropertyName("spelling_sessions")]
    public required int SpellingSessions { get; init; }
    [JsonPropertyName("flashcard_sessions")]
    public required int FlashcardSessions { get; init; }
    [JsonPropertyName("game_results")]
    public required int GameResults { get; init; }
    [JsonPropertyName("word_list_tests")]
    public required int WordListTests { get; init; }
    [JsonPropertyName("assignments")]
    public required int Assignments { get; init; }
    /// <summary>The user is the source family's last member: confirming the move deletes (soft, disposable-gated) the emptied family.</summary>
    [JsonPropertyName("source_family_will_be_deleted")]
    public required bool SourceFamilyWillBeDeleted { get; init; }
    [JsonPropertyName("book_scope")]
    public required string BookScope { get; init; }
    /// <summary>
    /// As with Blockers, record equality compares BooksByScope and SourceBooks by reference, not by
    /// their contents.
    /// </summary>
    [JsonPropertyName("books_by_scope")]
    public required Dictionary<string, int> BooksByScope { get; init; }
    [JsonPropertyName("source_books")]
    public required List<MoveBookRow> SourceBooks { get; init; }
    /// <summary>True when the source family holds more books than the display cap — the list is capped and the totals above still count every book.</summary>
    [JsonPropertyName("source_books_truncated")]
    public required bool SourceBooksTruncated { get; init; }
    [JsonPropertyName("listening_sessions")]
    public required int ListeningSessions { get; init; }
    [JsonPropertyName("oral_sessions")]
    public required int OralSessions { get; init; }
    [JsonPropertyName("recall_check_runs")]
    public required int RecallCheckRuns { get; init; }
    [JsonPropertyName("school_spelling_results")]
    public required int SchoolSpellingResults { get; init; }
    [JsonPropertyName("composition_attempts")]
    public required int CompositionAttempts { get; init; }
    [JsonPropertyName("source_leftovers")]
    public required FamilyLeftoversRow SourceLeftovers { get; init; }
    /// <summary>The source family (soft-)deletes on confirm — either the user is its last member, or its card is otherwise disposable.</summary>
    [JsonPropertyName("source_family_disposable")]
    public required bool SourceFamilyDisposable { get; init; }
    /// <summary>
    /// Having no JsonPropertyName, this is written under whatever name the serializer options
    /// produce rather than a snake_case name. Since it is not required, an absent value reads as
    /// false.
    /// </summary>
    public bool ExceedsSeats { get; init; }
}
