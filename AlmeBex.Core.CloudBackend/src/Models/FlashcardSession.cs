/*
 * Maps one row of the flashcard_sessions table through Supabase Postgrest attributes. A row holds
 * who drilled which book section, how many cards were seen out of the total, the timing, and
 * optional spoken-practice results. Most properties are plain column mappings with public getters
 * and setters, so callers fill an instance and hand it on. WasSpoken and AccuracyRatio are
 * computed from the stored spoken fields and the accuracy percentage, and both are marked
 * NotMapped. StartedAt carries no Column attribute.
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
    /// <summary>
    /// One flashcard practice block a user drilled, as stored in the cloud.
    /// </summary>
    [Table("flashcard_sessions")]
    public class FlashcardSession
    {
        /// <summary>
        /// The false argument to PrimaryKey keeps Id out of inserted values, so the stored key
        /// comes from the database side.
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

        [Column("cards_total")]
        public int CardsTotal { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        [Column("cards_seen")]
        public int CardsSeen { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        [Column("completed")]
        public bool Completed { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        /// <summary>Wall clock from start to finish, ms.</summary>
        [Column("duration_ms")]
        public int? DurationMs { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        /// <summary>Foreground-only milliseconds.</summary>
        [Column("active_ms")]
        public int? ActiveMs { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        [Column("section_index")]
        public int? SectionIndex { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        [Column("app_version")]
        public string? AppVersion { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        /// <summary>JSON text blob with the block's details.</summary>
        [Column("details_json")]
        public string? DetailsJson { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        /// <summary>
        /// The `is &gt; 0` pattern is false for a null SpokenTotal, and any non-null
        /// RecordingBlobPath counts, even an empty one. SpokenTotal null with path null gives
        /// false, SpokenTotal 3 gives true, and SpokenTotal 0 with a path set also gives true.
        /// </summary>
        [NotMapped]
        public bool WasSpoken => SpokenTotal is > 0 || RecordingBlobPath is not null;

        [Column("spoken_total")]
        public int? SpokenTotal { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        [Column("spoken_correct")]
        public int? SpokenCorrect { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        /// <summary>
        /// Stored as a 0 to 100 percentage. AccuracyRatio divides by 100 on read and multiplies by
        /// 100 on write, so 85 reads as 0.85 and setting the ratio to 0.5 stores 50. Null passes
        /// through unchanged both ways.
        /// </summary>
        [Column("accuracy_pct")]
        public double? AccuracyPct { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        /// <summary>AccuracyPct (0–100) as a 0–1 ratio.</summary>
        [NotMapped]
        public double? AccuracyRatio { get => AccuracyPct / 100.0; set => AccuracyPct = value * 100.0; }

        /// <summary>Relative path of the block's recording.</summary>
        [Column("recording_blob_path")]
        public string? RecordingBlobPath { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        [ServerOnlyProperty]
        [NotMapped]
        public DateTimeOffset StartedAt { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
    }
}
