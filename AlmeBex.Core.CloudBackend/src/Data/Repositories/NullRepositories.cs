using System.Reflection;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// A repository that holds nothing: reads return empty results, writes do nothing. Used where a
/// screen is built without a backend.
/// </summary>
public class NullObject<T> : DispatchProxy where T : class
{
    public static T Instance { get; } = Create<T, NullObject<T>>();

    protected override object? Invoke(MethodInfo? method, object?[]? args) => method is null ? null : Empty(method.ReturnType);

    private static object? Empty(Type type)
    {
        if (type == typeof(void))
            return null;
        if (type == typeof(Task))
            return Task.CompletedTask;
        if (type == typeof(ValueTask))
            return default(ValueTask);
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
        {
            var inner = type.GetGenericArguments()[0];
            return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(inner).Invoke(null, [Empty(inner)]);
        }
        if (type == typeof(string))
            return null;
        if (type.IsArray)
            return Array.CreateInstance(type.GetElementType()!, 0);
        if (type.IsGenericType && type.GetGenericArguments().Length == 1 && type.IsInterface
            && type.GetGenericTypeDefinition() is var def
            && (def == typeof(IReadOnlyList<>) || def == typeof(IEnumerable<>) || def == typeof(IReadOnlyCollection<>) || def == typeof(IList<>)))
            return Array.CreateInstance(type.GetGenericArguments()[0], 0);
        if (type.IsGenericType && type.IsInterface && type.GetGenericTypeDefinition() == typeof(IReadOnlySet<>))
            return Activator.CreateInstance(typeof(HashSet<>).MakeGenericType(type.GetGenericArguments()[0]));
        return type.IsValueType ? Activator.CreateInstance(type) : null;
    }
}

public static class NullReaderAccessGrantRepository { public static IReaderAccessGrantRepository Instance => NullObject<IReaderAccessGrantRepository>.Instance; }
public static class NullFlashcardSessionRepository { public static IFlashcardSessionRepository Instance => NullObject<IFlashcardSessionRepository>.Instance; }
public static class NullGameResultRepository { public static IGameResultRepository Instance => NullObject<IGameResultRepository>.Instance; }
public static class NullWordListTestRepository { public static IWordListTestRepository Instance => NullObject<IWordListTestRepository>.Instance; }
public static class NullRecallCheckRepository { public static IRecallCheckRepository Instance => NullObject<IRecallCheckRepository>.Instance; }
public static class NullSpellingSessionRepository { public static ISpellingSessionRepository Instance => NullObject<ISpellingSessionRepository>.Instance; }
public static class NullReaderCommentRepository { public static IReaderCommentRepository Instance => NullObject<IReaderCommentRepository>.Instance; }
