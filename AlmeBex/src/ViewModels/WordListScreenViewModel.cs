/*
 * Defines the immutable display rows behind a word list screen: a lesson row that may carry one
 * detail row (practice, session, write or recall), plus the score bar and mastery board records.
 * Every value is set once through init accessors by whoever builds the row, and the computed Show,
 * Has and Can properties turn optional text or detail rows into visibility flags, so the screen
 * binds to flags rather than testing nulls itself.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using AlmeBex.Core;
using AlmeBex.Core.Cloud;
using AlmeBex.Core.Games;
using AlmeBex.Core.Recall;
using AlmeBex.Core.Spelling;
using AlmeBex.Services;

namespace AlmeBex.ViewModels;

/// <summary>
/// One stored recall probe — the identity plus the resolved answer lines.
/// </summary>
public sealed class WordListRecallRow
{
    public required Guid ActivityId { get; init; }
    public required Guid ReaderId { get; init; }
    public Guid? BookId { get; init; }
    public string? BookTitleSnapshot { get; init; }
    /// <summary>
    /// When holds the raw instant and WhenText its display wording; nothing here derives one from
    /// the other, so a builder must set both to match.
    /// </summary>
    public required DateTimeOffset When { get; init; }
    public required string WhenText { get; init; }
    public required string MarkText { get; init; }
    public string? DurationText { get; init; }
    public bool Completed { get; init; }
    public string? StatusText { get; init; }
    public string? ReaderText { get; init; }
    public string? ListText { get; init; }
    public bool CanDelete { get; init; }
    public string? AppVersion { get; init; }
    /// <summary>
    /// Required and non-nullable, so a probe with no answers should get an empty list rather than
    /// null.
    /// </summary>
    public required IReadOnlyList<RecallAnswerLine> Answers { get; init; }
}

/// <summary>One lesson on the screen — an activity row plus the derived wording.</summary>
public sealed class WordListActivityRow
{
    public required WordListActivityKind Kind { get; init; }
    public required string Emoji { get; init; }
    public required string TypeText { get; init; }
    public required string DateText { get; init; }
    public required string MarkText { get; init; }
    public required DateTimeOffset When { get; init; }
    public string? ScopeText { get; init; }
    public string? DetailText { get; init; }
    public IReadOnlyList<string>? AnalysisLines { get; init; }
    public string? SuggestionText { get; init; }
    public string? SheetUrl { get; init; }
    public bool NeedsPhoto { get; init; }
    /// <summary>
    /// Nothing here enforces that only one of these four detail rows is set, and CanView treats
    /// Session alone as nothing to open.
    /// </summary>
    public WordListPracticeRow? Practice { get; init; }
    public WordListSessionRow? Session { get; init; }
    public WordListWriteRow? Write { get; init; }
    public WordListRecallRow? Recall { get; init; }

    /// <summary>
    /// ShowScope and ShowDetail use IsNullOrEmpty, so whitespace-only text such as " " still shows,
    /// whereas HasSuggestion and HasSheet use IsNullOrWhiteSpace and would hide it.
    /// </summary>
    public bool ShowScope => !string.IsNullOrEmpty(ScopeText);

    public bool ShowDetail => !string.IsNullOrEmpty(DetailText);

    /// <summary>
    /// A null list falls back to a count of 0, so both null and an empty list give false.
    /// </summary>
    public bool HasAnalysis => (AnalysisLines?.Count ?? 0) > 0;

    public bool HasSuggestion => !string.IsNullOrWhiteSpace(SuggestionText);

    public bool HasSheet => !string.IsNullOrWhiteSpace(SheetUrl);

    /// <summary>True once the row has an analysis to open.</summary>
    public bool CanView => Practice is not null || Write is not null || Recall is not null;
}

/// <summary>One score bar and its footnote.</summary>
public sealed record WordListTrendBar(string Label, double BarHeight, string ValueText, string Detail);

/// <summary>One word of the mastery board.</summary>
public sealed record WordListMasteryRow(string WordText, string Detail, string MarkText, bool IsWeak);

/// <summary>
/// One spelling write row: the display words, the session and reader it
/// belongs to, and the saved analysis fields.
/// </summary>
public sealed class WordListWriteRow
{
    public required string WhenText { get; init; }
    public required string MarkText { get; init; }
    public required string Emoji { get; init; }
    public string? SheetUrl { get; init; }

    /// <summary>
    /// Same whitespace-aware test as the activity row's HasSheet, so a blank URL never offers a
    /// sheet.
    /// </summary>
    public bool HasSheet => !string.IsNullOrWhiteSpace(SheetUrl);

    public bool NeedsPhoto { get; init; }
    public SpellingMode Mode { get; init; }
    public string? ModeText { get; init; }
    public string? LessonText { get; init; }
    public string? ReaderText { get; init; }
    public string? ListText { get; init; }

    public bool ShowLesson => !string.IsNullOrEmpty(LessonText);

    public bool ShowReader => !string.IsNullOrEmpty(ReaderText);

    public bool ShowList => !string.IsNullOrEmpty(ListText);

    /// <summary>
    /// SessionId and ReaderId are not required and default to Guid.Empty when a builder omits them.
    /// </summary>
    public Guid SessionId { get; init; }
    public Guid ReaderId { get; init; }
    public Guid? BookId { get; init; }
    public string? BookTitleSnapshot { get; init; }
    public int? SectionIndex { get; init; }
    public DateTimeOffset When { get; init; }
    /// <summary>
    /// OverallMark is nullable while WordsTotal and WordsCorrect are plain ints, so an unset mark
    /// reads as null but unset counts read as 0.
    /// </summary>
    public double? OverallMark { get; init; }
    public int WordsTotal { get; init; }
    public int WordsCorrect { get; init; }
    public DateTimeOffset? AnalysedAt { get; init; }
    public string? AnalysisAppVersion { get; init; }
}
