/*
 * Maps app action names to help page names using ordinal, case-sensitive keys; Destinations lists
 * each distinct page once, and Build returns a fresh copy.
 */
namespace AlmeBex.Core.Help;

/// <summary>Which help page each app action opens.</summary>
internal static class HelpActionMap
{
    public const string Index = "index";

    private static readonly Dictionary<string, string> Map = new(StringComparer.Ordinal)
    {
        ["Menu_Help"] = Index,
    };

    public static IReadOnlyCollection<string> Destinations => Map.Values.Distinct().ToArray();

    public static IReadOnlyDictionary<string, string> Build() => new Dictionary<string, string>(Map, StringComparer.Ordinal);
}
