namespace AlmeBex.Core.CloudBackend.Models;

/// <summary>One word-list test result (a <c>word_list_tests</c> row).</summary>
public sealed record WordListTest(
    Guid Id,
    Guid UserId,
    Guid? BookId,
    string? BookTitleSnapshot,
    int? SectionIndex,
    Guid? SessionId,
    int ItemsTotal,
    int ItemsCorrect,
    double AccuracyPct,
    int? DurationMs,
    string? DetailsJson,
    DateTimeOffset TakenAt);
