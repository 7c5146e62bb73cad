namespace AlmeBex.Core.Assistant.Actions;

using System;
using System.Collections.Generic;
using AlmeBex.Core.CloudBackend.Models;

/// <summary>
/// One compact, model-safe view of a book with open work pending: ids, titles and counts —
/// no file paths and no page text.
/// </summary>
public sealed record BookProcessingCandidate(
    Guid BookId,
    string Title,
    string? Language = null,
    string? SourceFilename = null,
    int PageCount = 0,
    int PagesMissingText = 0,
    int PagesMissingPinyin = 0,
    int PagesMissingEnglish = 0,
    bool HasGrade = false,
    string? CoverCode = null,
    IReadOnlyList<int>? NonStoryPageCandidates = null);

/// <summary>
/// Knobs for what the planner asks the model to propose. <c>Default</c> turns on every
/// phase except re-OCR and overwriting existing text; each phase is individually toggleable.
/// </summary>
public sealed record LibraryPlanOptions(
    bool Rename = true,
    bool ReOcr = false,
    bool FillPinyinEnglish = true,
    bool OverwriteExistingText = false,
    bool MarkNonStoryPages = true,
    bool NormaliseLanguage = true,
    bool Regrade = true,
    string OcrProvider = "claude")
{
    /// <summary>
    /// Every flag and OcrProvider take their parameter defaults. Nothing below passes only the
    /// flags, so it also keeps OcrProvider at its default.
    /// </summary>
    public static LibraryPlanOptions Default { get; } = new();

    /// <summary>Every processing phase off: no OCR, rename, fill, non-story marking,
    /// language normalisation or grading.</summary>
    public static LibraryPlanOptions Nothing { get; } = new(
        Rename: false,
        ReOcr: false,
        FillPinyinEnglish: false,
        OverwriteExistingText: false,
        MarkNonStoryPages: false,
        NormaliseLanguage: false,
        Regrade: false);
}

/// <summary>
/// The fixed set of query kinds the Library Assistant's agent can ask the library to answer.
/// </summary>
public static class LibraryQueryKinds
{
    /// <summary>
    /// These literal strings are the values LibraryQuery.Kind carries, so renaming one changes the
    /// kind text the agent must send.
    /// </summary>
    public const string MissingPinyin = "missing_pinyin";
    public const string MissingEnglish = "missing_english";
    public const string MissingText = "missing_text";
    public const string NoSkippedPages = "no_skipped_pages";
    public const string MissingGrade = "missing_grade";
    /// <summary>
    /// All is a kind in its own right and is listed in AllKinds like the others.
    /// </summary>
    public const string All = "all";

    /// <summary>
    /// Add any new kind constant here too, or it won't appear in the set LibraryQuery documents as
    /// valid.
    /// </summary>
    public static IReadOnlyList<string> AllKinds { get; } =
        [MissingPinyin, MissingEnglish, MissingText, NoSkippedPages, MissingGrade, All];
}

/// <summary>
/// A filtered view of the library the Library Assistant's agent can ask the app for mid-
/// conversation, without loading the whole catalogue. <c>Kind</c> is one of
/// <see cref="LibraryQueryKinds.AllKinds"/>; language, status and how recently the book was
/// added optionally narrow it further.
/// </summary>
public sealed record LibraryQuery(
    string Kind,
    string? Language = null,
    string? Status = null,
    int? AddedWithinDays = null)
{
    /// <summary>
    /// Upper bound for AddedWithinDays: 3650 days, roughly ten years.
    /// </summary>
    public const int MaxAddedWithinDays = 3650;

    /// <summary>
    /// Built from Book's status constants, so the accepted Status values follow whatever strings
    /// Book defines.
    /// </summary>
    public static IReadOnlyList<string> Statuses { get; } =
        [Book.StatusQueued, Book.StatusProcessing, Book.StatusReady, Book.StatusError, Book.StatusCancelled];
}

/// <summary>
/// A resolved reference for a <see cref="PlanTargets"/> entry — an existing book or reader
/// (<see cref="AddedOn"/> null) or a recently added book (<see cref="AddedOn"/> set). Its
/// label is a code this app assigned itself (<c>ZR-B001</c>, <c>ZR-B001.002</c>,
/// <c>ZR-R001</c>), never a model-invented one.
/// </summary>
public sealed record PlanTarget(Guid Id, string Label, DateOnly? AddedOn = null);

/// <summary>
/// The targets a single tool call declared as references, grouped by noun, so the plan is
/// built from these rather than from ids the model re-emits.
/// </summary>
public sealed record PlanTargets
{
    /// <summary>
    /// Private, so instances come only from members of this type, such as Empty; outside code
    /// cannot build targets directly.
    /// </summary>
    private PlanTargets(string token, IReadOnlyList<PlanTarget> books, IReadOnlyList<PlanTarget> readers)
    {
        Token = token;
        Books = books;
        Readers = readers;
    }

    public string Token { get; }

    public IReadOnlyList<PlanTarget> Books { get; }

    public IReadOnlyList<PlanTarget> Readers { get; }

    /// <summary>An effectively empty declaration, for tests and tools that don't care.</summary>
    public static PlanTargets Empty { get; } = new(string.Empty, [], []);
}
