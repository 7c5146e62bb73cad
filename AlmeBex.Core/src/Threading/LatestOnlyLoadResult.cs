namespace AlmeBex.Core.Threading;

/// <summary>The outcome of one latest-only load cycle.</summary>
public readonly record struct LatestOnlyLoadResult<T>(LatestOnlyLoadStatus Status, T? Value, Exception? Error);
