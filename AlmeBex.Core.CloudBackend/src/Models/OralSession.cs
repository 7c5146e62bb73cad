/*
 * Maps one finished oral pronunciation round to the oral_sessions table via Supabase Postgrest
 * attributes. It records who spoke, on which book page or video clip, in which language, at which
 * OralRung, and when the round completed. The stimulus kind is kept as a raw string column, and
 * IsPicture and IsVideo turn it into flags that have no column. ReadingSessionId optionally links
 * the round to a reading session. StartedAt, unlike CompletedAt, names no column.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Interfaces;
using Supabase.Postgrest.Models;
using AlmeBex.Core.Oral;
using NotMapped = System.ComponentModel.DataAnnotations.Schema.NotMappedAttribute;

namespace AlmeBex.Core.CloudBackend.Models
{
    /// <summary>
    /// One finished oral round of a pronunciation task.
    /// </summary>
    [Table("oral_sessions")]
    public sealed class OralSession
    {
        /// <summary>
        /// The false flag on PrimaryKey keeps Id out of inserted values, leaving the key to the
        /// database.
        /// </summary>
        [PrimaryKey("id", false)]
        public Guid Id { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        [Column("user_id")]
        public Guid UserId { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        [Column("family_id")]
        public Guid FamilyId { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        [Column("book_id")]
        public Guid? BookId { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        [Column("book_title_snapshot")]
        public string? BookTitleSnapshot { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        [Column("page_number")]
        public int? PageNumber { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        [Column("language")]
        public string? Language { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        [Column("rung")]
        public OralRung Rung { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        /// <summary>
        /// StimulusKind is matched against "image" and "video" with ordinal, case-sensitive
        /// comparison. Null, "Image" or any other text leaves both IsPicture and IsVideo false, and
        /// the two flags can never both be true.
        /// </summary>
        [Column("stimulus_kind")]
        public string? StimulusKind { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        /// <summary>True for a picture card.</summary>
        [ServerOnlyProperty]
        [NotMapped]
        public bool IsPicture => string.Equals(StimulusKind, "image", StringComparison.Ordinal);

        /// <summary>True for a video card.</summary>
        [ServerOnlyProperty]
        [NotMapped]
        public bool IsVideo => string.Equals(StimulusKind, "video", StringComparison.Ordinal);

        [Column("video_clip_id")]
        public Guid? VideoClipId { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        [Column("video_title_snapshot")]
        public string? VideoTitleSnapshot { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        [Column("level_label")]
        public string? LevelLabel { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        [Column("gloss_language")]
        public string? GlossLanguage { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        [Column("conversation_id")]
        public string? ConversationId { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        /// <summary>Ties a round to its reading session.</summary>
        [Column("reading_session_id")]
        public Guid? ReadingSessionId { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        [ServerOnlyProperty]
        [NotMapped]
        public DateTimeOffset StartedAt { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        /// <summary>
        /// CompletedAt is the only timestamp here with a Column attribute. It is nullable, so a row
        /// can be stored without a completion time.
        /// </summary>
        [Column("completed_at")]
        public DateTimeOffset? CompletedAt { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
    }
}
