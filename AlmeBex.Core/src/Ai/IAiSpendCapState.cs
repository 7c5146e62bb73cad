namespace AlmeBex.Core.Ai;

/// <summary>Whether the AI spend cap has been reached, and the notices that tell a person so.</summary>
public interface IAiSpendCapState
{
    event EventHandler<AiFallbackNotice>? Announced;

    AiFallbackNotice? Latest { get; }

    bool IsCapped { get; }

    void RecordRefusal(AiFallbackTask task, string engineName,
        DateTimeOffset? resetsAt = null, decimal? capUsd = null);

    void AnnounceFallback(AiFallbackTask task, string engineName);

    void RecordCapReached(DateTimeOffset? resetsAt = null, decimal? capUsd = null);

    /// <summary>Forgets the latest notice once a person has dismissed it.</summary>
    void Clear();
}
