using System.Runtime.CompilerServices;

namespace AlmeBex.Core.Editing;

/// <summary>
/// Save-then-settle helper: runs a save, then settles the write from its
/// result, handing a failure of the settle step to the caller instead of
/// letting it escape. One definition for every site that saves and then
/// applies (DRY).
/// </summary>
public static class SavedWrite
{
    /// <summary>
    /// Runs <paramref name="apply"/>; <paramref name="onApplyFailed"/> fires
    /// only when the apply itself threw.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Apply(Action apply, Action<Exception>? onApplyFailed)
    {
        try
        {
            // Only exceptions thrown by apply are caught here.
            apply();
        }
        catch (Exception applyException)
        {
            // With no handler, the exception is swallowed.
            onApplyFailed?.Invoke(applyException);
        }
    }

    /// <summary>
    /// Awaits <paramref name="save"/>, then settles the write from the saved
    /// value through <paramref name="apply"/>, and returns that value.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static async Task<T> Apply<T>(Func<Task<T>> save, Action<T> apply,
        Action<Exception>? onApplyFailed)
    {
        // A throwing save propagates to the caller, and apply never runs. The await resumes on the
        // captured context.
        var saved = await save();
        Apply(() => apply(saved), onApplyFailed);
        return saved;
    }
}
