using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace AlmeBex.Core.Diagnostics;

/// <summary>Strips what differs between two runs of the same crash.</summary>
public static partial class DiagnosticsSanitizer
{
    [GeneratedRegex("0x[0-9A-Fa-f]+")]
    private static partial Regex Address();

    /// <summary>A short hash of the crash's kind and stack, with addresses taken out.</summary>
    public static string Fingerprint(string exceptionType, string signal,
        IReadOnlyList<string> throwSite, IReadOnlyList<string> frames)
    {
        var text = string.Join('\n', new[] { exceptionType, signal }.Concat(throwSite).Concat(frames)
            .Select(s => Address().Replace(s, "0x")));
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..16];
    }
}
