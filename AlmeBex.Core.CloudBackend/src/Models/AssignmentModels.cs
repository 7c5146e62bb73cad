using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using AlmeBex.Core.Teaching;

namespace AlmeBex.Core.CloudBackend.Models;

/// <summary>
/// Insert shape for public.assignments. Kept separate from the Assignment
/// model so that only these fields are sent; progress columns are never
/// written by the client.
/// </summary>
[Table("assignments")]
public sealed record NewAssignment(
    [property: Column("reader_id")] Guid ReaderId,
    [property: Column("kind")] AssignmentKind Kind,
    [property: Column("book_id")] Guid? BookId = null,
    [property: Column("section_index")] int? SectionIndex = null,
    [property: Column("target_count")] int TargetCount = 1,
    [property: Column("target_score_pct")] double? TargetScorePct = null,
    [property: Column("stop_early")] bool StopEarly = false,
    [property: Column("score_kind")] AssignmentKind? ScoreKind = null,
    [property: Column("due_on")] DateOnly? DueOn = null,
    [property: Column("note")] string? Note = null,
    [property: Column("counts_from")] DateTimeOffset? CountsFrom = null);

/// <summary>
/// Update shape for public.assignments, the user-editable fields.
/// A null field means "leave unchanged"; the Clear* flags null a
/// nullable column deliberately.
/// </summary>
[Table("assignments")]
public sealed record AssignmentEdit(
    [property: PrimaryKey("id", false)] Guid Id,
    [property: Column("target_count")] int? TargetCount = null,
    [property: Column("target_score_pct")] double? TargetScorePct = null,
    [property: Column("stop_early")] bool? StopEarly = null,
    [property: Column("due_on")] DateOnly? DueOn = null,
    [property: Column("note")] string? Note = null,
    bool ClearDueOn = false,
    bool ClearTargetScore = false,
    bool ClearNote = false);

/// <summary>Assignment kinds as the database writes them (snake_case, e.g. "echo_reading").</summary>
public static class AssignmentKindWire
{
    public static string ToWireValue(this AssignmentKind kind) =>
        System.Text.Json.JsonNamingPolicy.SnakeCaseLower.ConvertName(kind.ToString());

    public static AssignmentKind? Parse(string? wire) =>
        Enum.GetValues<AssignmentKind>().Where(k => k.ToWireValue() == wire).Select(k => (AssignmentKind?)k).FirstOrDefault();
}
