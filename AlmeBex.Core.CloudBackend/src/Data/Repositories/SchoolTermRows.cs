using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>The term start dates in order: position i holds term i + 1.</summary>
public sealed record SchoolTermSetup(IReadOnlyList<DateOnly> Starts, string? SavedByName = null);

/// <summary>One school term of one account (<c>cloud_school_terms</c>, key user_id + term_index).</summary>
[Table("cloud_school_terms")]
public sealed class CloudSchoolTerm : BaseModel
{
    [PrimaryKey("user_id", true)] public Guid UserId { get; set; }
    [PrimaryKey("term_index", true)] public int TermIndex { get; set; }
    [Column("start_date")] public DateOnly StartDate { get; set; }
    [Column("end_date")] public DateOnly EndDate { get; set; }
}

/// <summary>An account's sync cursor; bumping it tells linked devices to refetch.</summary>
[Table("cloud_sync_cursors")]
public sealed class CloudSyncCursor : BaseModel
{
    [PrimaryKey("user_id", true)] public Guid UserId { get; set; }
    [Column("last_pulled_at")] public string? LastPulledAt { get; set; }
}

/// <summary>The week grid of a school term: a term spans ten weeks from its start.</summary>
public static class GridWeekSequence
{
    public const int TermSpanDays = 10 * 7;
}
