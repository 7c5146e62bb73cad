using System.Collections.Concurrent;

namespace AlmeBex.Core.Events;

/// <summary>
/// Helpers for routing events through weak handlers, so a publisher holds only a weak
/// reference to a subscriber and does not keep it alive.
/// </summary>
public static class WeakEvent
{
    /// <summary>
    /// Caches a per-delegate-type check, so it is worked out once per type rather than once
    /// per registration.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, bool> CachedInvokeMethods = new();

    /// <summary>
    /// Validates that an event subscriber delegate and its target are not null.
    /// </summary>
    /// <param name="d">The event subscriber delegate.</param>
    /// <param name="paramName">The name of the subscriber argument to report in
    /// <see cref="ArgumentNullException"/> if the null check fails.</param>
    internal static void ThrowIfNullSubscriber(Delegate d, string paramName)
    {
        ArgumentNullException.ThrowIfNull(d, paramName);
        // A static method has no Target, so there is no instance to hold weakly; static handlers
        // fail here under the same parameter name.
        ArgumentNullException.ThrowIfNull(d.Target, paramName);
    }
}

/// <summary>
/// Holds a weakly-referenced subscriber for an event and invokes a strong delegate against it
/// unless the subscriber has already been collected, so the event's subscriber list holds
/// this instance rather than the subscriber itself.
/// </summary>
public sealed class WeakHandler<T>
    where T : class
{
    private readonly WeakReference<T> _subscriber;
    /// <summary>
    /// Held strongly, so it must take the subscriber as its argument rather than capture it, or
    /// this reference keeps the subscriber alive.
    /// </summary>
    private readonly Action<T> _onEvent;

    internal WeakHandler(T subscriber, Action<T> onEvent)
    {
        _subscriber = new WeakReference<T>(subscriber);
        _onEvent = onEvent;
    }

    /// <summary>A handler whose events are routed through <see cref="Subscribe"/>.</summary>
    public WeakHandler(T subscriber)
        : this(subscriber, _ => { })
    {
    }

    /// <summary>
    /// Hooks <paramref name="handler"/> to the event <paramref name="eventName"/> through
    /// <paramref name="add"/>; once the subscriber has been collected, the next firing unhooks it
    /// through <paramref name="remove"/>.
    /// </summary>
    public void Subscribe(string eventName, Action<EventHandler> add, Action<EventHandler> remove, Action<T, object?, EventArgs> handler)
    {
        EventHandler? hook = null;
        hook = (sender, e) =>
        {
            if (_subscriber.TryGetTarget(out T? target)) handler(target, sender, e);
            else remove(hook!);
        };
        add(hook);
    }

    /// <summary>
    /// Only a snapshot: the subscriber can be collected right after this returns true, which is why
    /// OnEvent checks again.
    /// </summary>
    public bool IsAlive => _subscriber.TryGetTarget(out _);

    /// <summary>
    /// Invoked by the underlying event for every firing, whatever the argument type. Calls the
    /// delegate with the subscriber if it is still alive.
    /// </summary>
    public void OnEvent<TArgs>(object sender, TArgs e)
    {
        // The local keeps the subscriber alive for the whole call. Once it has been collected, the
        // firing is dropped without error.
        if (_subscriber.TryGetTarget(out T? target))
        {
            _onEvent(target);
        }
    }
}

/// <summary>
/// Holds a weakly-referenced subscriber for an event with a sender and a typed argument and
/// invokes a strong delegate against it, passing both on, unless the subscriber has already
/// been collected.
/// </summary>
public sealed class WeakHandler<T, TArgs>
    where T : class
{
    private readonly WeakReference<T> _subscriber;
    private readonly Action<T, object, TArgs> _onEvent;

    internal WeakHandler(T subscriber, Action<T, object, TArgs> onEvent)
    {
        _subscriber = new WeakReference<T>(subscriber);
        _onEvent = onEvent;
    }

    public bool IsAlive => _subscriber.TryGetTarget(out _);

    public void OnEvent(object sender, TArgs e)
    {
        if (_subscriber.TryGetTarget(out T? target))
        {
            _onEvent(target, sender, e);
        }
    }
}
