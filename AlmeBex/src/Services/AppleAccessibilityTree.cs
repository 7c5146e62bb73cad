/*
 * Apply receives the theme resource dictionary and leaves it unchanged.
 */
using Microsoft.UI.Xaml;

namespace AlmeBex.Services;

internal static class AppleAccessibilityTree
{
    private static bool _applied;

    public static void Apply(ResourceDictionary resources)
    {
    }
}
