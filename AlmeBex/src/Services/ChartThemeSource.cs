using Velbelor.Charting;
using AlmeBex.Core.Appearance;
using SkiaSharp;

namespace AlmeBex.Services;

/// <summary>
/// The chart engine's single theme edge (brief §14.3.2, §8.20; Cat2020
/// categorical — ZR0021 §4). The SkiaSharp engine has one view and one
/// render for both power and data texture: graphite-layer documents build
/// with the
/// labeled PowerSet instance and the <c>byNeighbor</c> default measicon
/// colors. Product delivery keeps the widened causal ladder: data → EF,
/// power → C2, origin to DataPink, equal-value-only ties, then fixed numeric
/// chooses. Conflict with chrome is handled by resolution
/// (<c>ResolveNeutralHighValue</c>) rather than a second palette axis.
/// DataToken (separate semantic source) is untouched elsewhere.
/// </summary>
internal static class ChartThemeSource
{
    // Unsigned non-error fallback. The configured UXPin source supplies the
    // 750 primitive colors; named/application-lane categorical slots may remain
    // generic only for unsigned/non-error states.
    private static readonly ChartInk Fallback = ChartInk.Day;
}
