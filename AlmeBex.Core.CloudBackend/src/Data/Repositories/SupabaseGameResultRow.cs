using System;
using System.Text.Json.Serialization;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

[Table("game_results")]
internal class SupabaseGameResultRow : BaseModel
{
    /// <summary>
    /// Sent on insert: the repository mints the id so it can return it without reading the row back.
    /// </summary>
    [PrimaryKey("id", true)]
    public Guid Id
    {
        get; set;
    }

    [Column("family_id", ignoreOnInsert: false, ignoreOnUpdate: false)]
    public Guid FamilyId
    {
        get; set;
    }

    [Column("user_id", ignoreOnInsert: false, ignoreOnUpdate: false)]
    public Guid UserId
    {
        get; set;
    }

    [Column("book_id", ignoreOnInsert: false, ignoreOnUpdate: false)]
    public Guid? BookId
    {
        get; set;
    }

    [Column("book_title_snapshot", ignoreOnInsert: false, ignoreOnUpdate: false)]
    public string? BookTitleSnapshot
    {
        get; set;
    }

    [Column("score", ignoreOnInsert: false, ignoreOnUpdate: false)]
    public int Score
    {
        get; set;
    }

    [Column("max_score", ignoreOnInsert: false, ignoreOnUpdate: false)]
    public int MaxScore
    {
        get; set;
    }

    [Column("cards_played", ignoreOnInsert: false, ignoreOnUpdate: false)]
    public int CardsPlayed
    {
        get; set;
    }

    [Column("accuracy_pct", ignoreOnInsert: false, ignoreOnUpdate: false)]
    public double AccuracyPct
    {
        get; set;
    }

    [Column("duration_ms", ignoreOnInsert: false, ignoreOnUpdate: false)]
    public int? DurationMs
    {
        get; set;
    }

    [Column("section_index", ignoreOnInsert: false, ignoreOnUpdate: false)]
    public int? SectionIndex
    {
        get; set;
    }

    [Column("details", ignoreOnInsert: false, ignoreOnUpdate: false)]
    [JsonConverter(typeof(RawJsonStringConverter))]
    public string? Details
    {
        get; set;
    }

    [Column("app_version", ignoreOnInsert: false, ignoreOnUpdate: false)]
    public string? AppVersion
    {
        get; set;
    }

    [Column("played_at", ignoreOnInsert: false, ignoreOnUpdate: false)]
    public DateTimeOffset PlayedAt
    {
        get; set;
    }

    /// <summary>
    /// Builds a new GameResult on each call as a straight field-for-field copy with no checks. A
    /// null BookId, or a Score above MaxScore, reaches the domain unchanged.
    /// </summary>
    public GameResult ToDomain() => new()
    {
        Id = Id,
        FamilyId = FamilyId,
        UserId = UserId,
        BookId = BookId,
        BookTitleSnapshot = BookTitleSnapshot,
        Score = Score,
        MaxScore = MaxScore,
        CardsPlayed = CardsPlayed,
        AccuracyPct = AccuracyPct,
        DurationMs = DurationMs,
        SectionIndex = SectionIndex,
        DetailsJson = Details,
        AppVersion = AppVersion,
        PlayedAt = PlayedAt,
    };
}
