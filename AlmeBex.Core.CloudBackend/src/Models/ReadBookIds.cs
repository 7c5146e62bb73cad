namespace AlmeBex.Core.CloudBackend.Models;

/// <summary>Two-state result from read-book set query.</summary>
public sealed record ReadBookIds(IReadOnlySet<Guid> Ids, bool IsComplete)
{
    /// <summary>
    /// Shared empty set marked incomplete, so an empty result here means "unknown", not "nothing
    /// read".
    /// </summary>
    public static ReadBookIds Unknown { get; } = new(new HashSet<Guid>(), false);
}
