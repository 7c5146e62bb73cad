/*
 * Holds the namespace prefixes System. and Microsoft. as one shared read-only list.
 */
namespace AlmeBex.Core.Diagnostics;

public static class LogNoise
{
    public static readonly IReadOnlyList<string> FrameworkSourcePrefixes =
    [
        "System.",
        "Microsoft."
    ];
}
