namespace AlmeBex.Core.CloudBackend.Data.Repositories;

public enum RepositoryChangeKind
{
    Created,
    Updated,
    Deleted,
}

/// <summary>
/// A repository change: the kind and the row when one is known, or only the affected rows (none when
/// the listener should simply re-query).
/// </summary>
public sealed class RepositoryChangedEventArgs<T> : EventArgs
{
    public RepositoryChangedEventArgs() { }

    public RepositoryChangedEventArgs(IReadOnlyList<T>? items) => Items = items ?? [];

    /// <summary>A Realtime change of one row.</summary>
    public RepositoryChangedEventArgs(Supabase.Realtime.Constants.EventType change, T item) : this([item])
    {
        ChangeKind = change switch
        {
            Supabase.Realtime.Constants.EventType.Insert => RepositoryChangeKind.Created,
            Supabase.Realtime.Constants.EventType.Delete => RepositoryChangeKind.Deleted,
            _ => RepositoryChangeKind.Updated,
        };
        Item = item;
    }

    public RepositoryChangeKind? ChangeKind { get; init; }
    public Guid? Id { get; init; }
    public T? Item { get; init; }
    public IReadOnlyList<T> Items { get; init; } = [];

    /// <summary>Something changed; re-query.</summary>
    public static RepositoryChangedEventArgs<T> Empty { get; } = new();

    /// <summary>The rows a change touched, or none when they could not be read.</summary>
    public static RepositoryChangedEventArgs<T> Withheld(IReadOnlyList<T>? items) => new(items);

    public static RepositoryChangedEventArgs<T> Create(Guid id, T item) =>
        new([item]) { ChangeKind = RepositoryChangeKind.Created, Id = id, Item = item };

    public static RepositoryChangedEventArgs<T> Update(Guid id, T item) =>
        new([item]) { ChangeKind = RepositoryChangeKind.Updated, Id = id, Item = item };

    public static RepositoryChangedEventArgs<T> Upsert(T item) =>
        new([item]) { ChangeKind = RepositoryChangeKind.Updated, Item = item };

    public static RepositoryChangedEventArgs<T> Delete(Guid id) =>
        new() { ChangeKind = RepositoryChangeKind.Deleted, Id = id };

    public static RepositoryChangedEventArgs<T> Remove(Guid id) => Delete(id);
}
