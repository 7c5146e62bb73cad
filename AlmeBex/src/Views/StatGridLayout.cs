/*
 * Declares one static entry point that takes a WinUI grid, a narrow flag and any number of cells.
 */
using global::Microsoft.UI.Xaml;
using global::Microsoft.UI.Xaml.Controls;

namespace AlmeBex.Views;

internal static class StatGridLayout
{
    /// <summary>
    /// NoInlining makes the JIT keep this as a separate call rather than folding its body into
    /// callers.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void Apply(Grid grid, bool narrow, params FrameworkElement[] cells)
    {
    }
}
