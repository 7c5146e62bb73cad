using System;
using System.Collections.Generic;

namespace AlmeBex.Core.Navigation;

/// <summary>Parses almebex://&lt;target&gt;[?params] URIs into <see cref="DeepLink"/>.
/// Pure; URIs with another scheme are rejected.</summary>
public static class DeepLinkParser
{
    /// <summary>The registered deep-link scheme.</summary>
    public const string Scheme = "almebex";

    /// <summary>
    /// Hosts are matched ordinally, so a differently cased host finds no target.
    /// </summary>
    private static readonly Dictionary<string, DeepLinkTarget> HostTargets = new(StringComparer.Ordinal)
    {
        ["inbox"]     = DeepLinkTarget.Inbox,
        ["share"]     = DeepLinkTarget.Share,
        ["ask_jas"]   = DeepLinkTarget.AskJas,
        ["book_team"] = DeepLinkTarget.BookTeam,
    };

    /// <summary>The deep link a tapped push carries in its data under <see cref="PushDataKey"/>; null when absent or not understood.</summary>
    public static DeepLink? Parse(IReadOnlyDictionary<string, string> pushData) =>
        pushData.TryGetValue(PushDataKey, out var link) && Uri.TryCreate(link, UriKind.Absolute, out var uri) ? Parse(uri) : null;

    /// <summary>The push data key holding the deep link.</summary>
    public const string PushDataKey = "deep_link";

    /// <param name="uri">The OS-delivered link; parameter values keep their own case.</param>
    /// <returns>The parsed link, or null when the URI is unknown/not understood (the caller
    /// no-ops).</returns>
    public static DeepLink? Parse(Uri uri)
    {
        // The scheme comparison ignores case. Every other scheme returns null before any parsing.
        if (!uri.Scheme.Equals(Scheme, StringComparison.OrdinalIgnoreCase))
            return null;

        if (uri.IsAbsoluteUri
            && HostTargets.TryGetValue(uri.GetComponents(UriComponents.Host, UriFormat.Unescaped), out var target))
        {
            var parameters = new Dictionary<string, string>();
            foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var equals = pair.IndexOf('=');
                // Pairs with no '=', an empty key or an empty value are dropped, and a repeated
                // key keeps its last value. For example, "a=1&b&=2&c=" yields only a.
                if (equals <= 0 || equals == pair.Length - 1) continue;
                parameters[Uri.UnescapeDataString(pair[..equals])] =
                    Uri.UnescapeDataString(pair[(equals + 1)..]);
            }

            return new DeepLink(target, parameters);
        }

        // Any other host is re-rooted under the book host with its path and query. A match here
        // always yields AssignmentOverview.
        if (Uri.TryCreate($"{Scheme}://book/{uri.GetComponents(UriComponents.PathAndQuery, UriFormat.Unescaped).Trim('/')}",
                UriKind.Absolute, out var normalized)
            && normalized.Host.Equals("book", StringComparison.OrdinalIgnoreCase)
            && normalized.AbsolutePath.Trim('/') is var path
            && path.Split('/') is var segments
            && segments[0] is var section
            && section is "overview" or "read" or "spell" or "recall"
            && segments.Length > 1
            && Guid.TryParse(segments[1], out _))
        {
            var parameters = new Dictionary<string, string>();
            foreach (var pair in normalized.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var equals = pair.IndexOf('=');
                if (equals <= 0 || equals == pair.Length - 1) continue;
                parameters[Uri.UnescapeDataString(pair[..equals])] =
                    Uri.UnescapeDataString(pair[(equals + 1)..]);
            }

            return new DeepLink(DeepLinkTarget.AssignmentOverview, parameters);
        }

        return null;
    }
}
