using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace AlmeBex.Views;

internal sealed class BackStackPageRelease
{
    internal const int KeptPages = 1;

    /// <summary>
    /// Compared by identity, so two entries for the same page stay distinct.
    /// </summary>
    private readonly HashSet<PageStackEntry> _released =
        new(ReferenceEqualityComparer.Instance);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public BackStackPageRelease()
    {
    }

    /// <param name="log">The tag its log lines carry, naming the frame whose back stack it releases.</param>
    public BackStackPageRelease(string log) : this()
    {
        Log = log;
    }

    internal string Log { get; } = string.Empty;
}
