/*
 * Guard helpers that throw when a condition, reference or string fails, with the message naming
 * the caller's argument expression.
 */
using System.Runtime.CompilerServices;

namespace AlmeBex.Core.Composition;

/// <summary>Precondition checks for the composition data.</summary>
internal static class Contract
{
    public static void Requires(bool condition, [CallerArgumentExpression(nameof(condition))] string? expression = null)
    {
        if (!condition) throw new ArgumentException($"Requirement failed: {expression}");
    }

    /// <summary>
    /// Returns the value, so the check can sit inside an assignment.
    /// </summary>
    public static T RequiresNotNull<T>(T? value, [CallerArgumentExpression(nameof(value))] string? expression = null)
        where T : class =>
        value ?? throw new ArgumentNullException(expression);

    /// <summary>
    /// Null and empty fail; an all-blank string passes.
    /// </summary>
    public static void RequiresNotEmpty(string? value, [CallerArgumentExpression(nameof(value))] string? expression = null)
    {
        if (string.IsNullOrEmpty(value)) throw new ArgumentException($"Requirement failed: {expression} is empty");
    }
}
