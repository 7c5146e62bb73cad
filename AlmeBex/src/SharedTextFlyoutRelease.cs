using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Serilog.Events;

namespace AlmeBex;

/// <summary>
/// Releases the materialised state of the shared <see cref="TextCommandBarFlyout"/>
/// instances after theme or resource changes, so they do not keep drawing content
/// built against the previous resources.
/// </summary>
internal static partial class SharedTextFlyoutRelease
{
    internal static readonly string[] FlyoutKeys = ["TextControlFlyout", "TextCommandBarFlyout"];

    internal const string LogTag = "AlmeBexTextFlyout";
    private const int MaxNodes = 20000;

    private static readonly List<WeakReference<TextCommandBarFlyout>> Seen = [];

    private static ResourceDictionary? _systemProbe;

    internal const string UnoDefaultStyleCacheField = "_defaultStyleCache";
    private const string BrandMarker = "BrandPaperColor";

    private static bool _disabled;
    private static bool _reportedStuck;
    private static bool _reportedNoStyleCache;

    private const int MaxReleaseLines = 64;
    private static int _releaseLines;

    private const int MaxNamedBrushes = 6;

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void Schedule()
    {
        // Once this is set, theme or resource changes no longer trigger any release.
        if (_disabled)
            return;
        try
        {
            var targets = new List<(string Source, TextCommandBarFlyout Flyout)>();

            // Known keys from the app's own resource graph.
            if (Application.Current?.Resources is { } appResources)
                foreach (var key in FlyoutKeys)
                    if (appResources.TryGetValue(key, out var value) && value is TextCommandBarFlyout flyout)
                        Add(targets, key, flyout);

            // Run is called only when at least one known key held a flyout.
            if (targets.Count == 0)
                return;

            Run();
        }
        catch (Exception ex)
        {
            // Failures go to Disable instead of reaching the caller that reported the theme
            // change.
            Disable(ex, nameof(Schedule));
        }
    }

    private static void Add(List<(string Source, TextCommandBarFlyout Flyout)> targets, string source, TextCommandBarFlyout flyout)
    {
        targets.Add((source, flyout));
        if (!Seen.Exists(w => w.TryGetTarget(out var seen) && ReferenceEquals(seen, flyout)))
            Seen.Add(new WeakReference<TextCommandBarFlyout>(flyout));
    }

    /// <summary>
    /// Closes every live flyout seen so far and drops its built commands; the flyout fills them
    /// again from the current resources when it next opens.
    /// </summary>
    private static void Run()
    {
        Seen.RemoveAll(w => !w.TryGetTarget(out _));
        foreach (var weak in Seen)
        {
            if (!weak.TryGetTarget(out var flyout))
                continue;
            flyout.Hide();
            flyout.PrimaryCommands.Clear();
            flyout.SecondaryCommands.Clear();
            if (_releaseLines < MaxReleaseLines)
            {
                _releaseLines++;
                Serilog.Log.Debug("{Tag}: released a shared text flyout", LogTag);
            }
        }
    }

    private static void Disable(Exception ex, string where)
    {
        _disabled = true;
        Serilog.Log.Warning(ex, "{Tag}: release disabled after a failure in {Where}", LogTag, where);
    }
}
