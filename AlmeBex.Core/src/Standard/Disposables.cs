namespace AlmeBex.Core.Standard;

public static class Disposables
{
    /// <summary>Creates a disposable, uses it, and disposes it whatever happens.</summary>
    public static TResult Using<TDisposable, TResult>(Func<TDisposable> create, Func<TDisposable, TResult> use)
        where TDisposable : IDisposable?
    {
        var disposable = create();
        try { return use(disposable); }
        finally { disposable?.Dispose(); }
    }
}
