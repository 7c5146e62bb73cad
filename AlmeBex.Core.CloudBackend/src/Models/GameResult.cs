/*
 * Maps one row of the game_results table through Supabase Postgrest attributes. A row records a
 * finished round's score against its maximum, the cards played, the accuracy, and optional book,
 * section, timing and JSON details. Score, MaxScore, CardsPlayed and AccuracyPct are non-nullable,
 * so an unset one is written as zero rather than null. The nullable fields are the ones a game may
 * leave empty.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Interfaces;
using Supabase.Postgrest.Models;
using NotMapped = System.ComponentModel.DataAnnotations.Schema.NotMappedAttribute;

namespace AlmeBex.Core.CloudBackend.Models
{
    // One row per finished game round. Fields a given game doesn't fill stay
    // null.
    [Table("game_results")]
    public class GameResult
    {
        /// <summary>
        /// PrimaryKey with false keeps Id out of inserts, so the database supplies the key.
        /// </summary>
        [PrimaryKey("id", false)]
        public Guid Id { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        [Column("family_id")]
        public Guid FamilyId { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        [Column("user_id")]
        public Guid UserId { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        [Column("book_id")]
        public Guid? BookId { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        [Column("book_title_snapshot")]
        public string? BookTitleSnapshot { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        [Column("score")]
        public int Score { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        [Column("max_score")]
        public int MaxScore { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        [Column("cards_played")]
        public int CardsPlayed { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        /// <summary>
        /// This is a plain double, unlike FlashcardSession's nullable AccuracyPct. The class does
        /// not derive it from Score and MaxScore, so whoever fills the row must set it alongside
        /// them.
        /// </summary>
        [Column("accuracy_pct")]
        public double AccuracyPct { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        [Column("duration_ms")]
        public int? DurationMs { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        [Column("section_index")]
        public int? SectionIndex { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        /// <summary>JSON text blob with the round's details.</summary>
        [Column("details_json")]
        public string? DetailsJson { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        [Column("app_version")]
        public string? AppVersion { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        [ServerOnlyProperty]
        [NotMapped]
        public DateTimeOffset PlayedAt { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
    }
}
