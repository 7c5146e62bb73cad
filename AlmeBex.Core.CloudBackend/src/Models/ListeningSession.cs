using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Interfaces;
using Supabase.Postgrest.Models;
using AlmeBex.Core.Comprehension;
using AlmeBex.Core.Listening;
using NotMapped = System.ComponentModel.DataAnnotations.Schema.NotMappedAttribute;

namespace AlmeBex.Core.CloudBackend.Models;

/// <summary>
/// A finished listening-comprehension passage, as stored in the cloud.
/// </summary>
[Table("v_listening_sessions")]
public sealed record ListeningSession
{
    /// <summary>
    /// Record equality compares every field, and Items and Overrides compare by list reference. Two
    /// copies with equal but separate lists are therefore unequal. Score, OverrideMap and
    /// CorrectedScore are recomputed on every read. Id is the client-minted key the row is saved under.
    /// </summary>
    [PrimaryKey("id", false)]
    public required Guid Id { get; [MethodImpl(MethodImplOptions.NoInlining)] init; }

    /// <summary>Owner of the row.</summary>
    [Column("user_id")]
    public required Guid UserId { get; [MethodImpl(MethodImplOptions.NoInlining)] init; }

    [Column("family_id")]
    public required Guid FamilyId { get; [MethodImpl(MethodImplOptions.NoInlining)] init; }

    [Column("book_id")]
    public Guid? BookId { get; [MethodImpl(MethodImplOptions.NoInlining)] init; }

    [Column("book_title_snapshot")]
    public string? BookTitleSnapshot { get; [MethodImpl(MethodImplOptions.NoInlining)] init; }

    [Column("page_number")]
    public int? PageNumber { get; [MethodImpl(MethodImplOptions.NoInlining)] init; }

    /// <summary>
    /// This is required, while QuestionLanguage may be null, and the two may differ.
    /// </summary>
    [Column("language")]
    public required string Language { get; [MethodImpl(MethodImplOptions.NoInlining)] init; }

    /// <summary>The language the comprehension questions were asked in.</summary>
    [Column("question_language")]
    public string? QuestionLanguage { get; [MethodImpl(MethodImplOptions.NoInlining)] init; }

    /// <summary>The passage that was heard.</summary>
    [Column("passage_text")]
    public required string PassageText { get; [MethodImpl(MethodImplOptions.NoInlining)] init; }

    /// <summary>Schooling grade at the time.</summary>
    [Column("reading_grade")]
    public int? ReadingGrade { get; [MethodImpl(MethodImplOptions.NoInlining)] init; }

    [Column("voice_kind")]
    public required string VoiceKind { get; [MethodImpl(MethodImplOptions.NoInlining)] init; }

    [Column("voice_id")]
    public string? VoiceId { get; [MethodImpl(MethodImplOptions.NoInlining)] init; }

    [Column("plays_used")]
    public int PlaysUsed { get; [MethodImpl(MethodImplOptions.NoInlining)] init; }

    [Column("scored")]
    public bool Scored { get; [MethodImpl(MethodImplOptions.NoInlining)] init; }

    /// <summary>
    /// Here this is a mapped column, unlike StartedAt in FlashcardSession and OralSession, so the
    /// value set on the client is stored.
    /// </summary>
    [Column("started_at")]
    public DateTimeOffset StartedAt { get; [MethodImpl(MethodImplOptions.NoInlining)] init; }

    [Column("completed_at")]
    public DateTimeOffset? CompletedAt { get; [MethodImpl(MethodImplOptions.NoInlining)] init; }

    /// <summary>Per-question verdicts.</summary>
    [ServerOnlyProperty]
    [NotMapped]
    public IReadOnlyList<ComprehensionItem> Items { get; [MethodImpl(MethodImplOptions.NoInlining)] init; } =
        System.Array.Empty<ComprehensionItem>();

    /// <summary>The headline score, computed from the items.</summary>
    [ServerOnlyProperty]
    [NotMapped]
    public ComprehensionScore Score => ComprehensionScorer.Score(Items);

    /// <summary>The user's manual answer marks.</summary>
    [ServerOnlyProperty]
    [NotMapped]
    public IReadOnlyList<ListeningAnswerOverride> Overrides { get; [MethodImpl(MethodImplOptions.NoInlining)] init; } =
        System.Array.Empty<ListeningAnswerOverride>();

    /// <summary>The manual-override map question index → forced result.</summary>
    private IReadOnlyDictionary<int, bool> OverrideMap => ListeningOverrides.ByQuestionIndex(Overrides);

    /// <summary>The headline score with the manual marks applied.</summary>
    [ServerOnlyProperty]
    [NotMapped]
    public ComprehensionScore CorrectedScore => ListeningOverrides.CorrectedScore(Items, OverrideMap);

    /// <summary>True when Overrides holds at least one mark.</summary>
    [ServerOnlyProperty]
    [NotMapped]
    public bool HasCorrections => Overrides.Count > 0;
}
