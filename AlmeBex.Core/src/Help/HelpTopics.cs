using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace AlmeBex.Core.Help;

/// <summary>
/// The help action-to-page map and the packaged page catalogue.
/// </summary>
public static partial class HelpTopics
{
    /// <summary>The slug of the help hub page.</summary>
    public const string Index = HelpActionMap.Index;

    /// <summary>Every page name the action map points to.</summary>
    public static IReadOnlyCollection<string> MappedPageNames => HelpActionMap.Destinations;

    /// <summary>Every page slug the package carries.</summary>
    public static IReadOnlyCollection<string> Slugs => Annotations();

    /// <summary>The markdown of the packaged page <paramref name="slug"/>; null when the package has no such page.</summary>
    public static string? ReadPage(string slug)
    {
        var name = typeof(HelpTopics).Assembly.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith($".Help.{slug}.md", StringComparison.Ordinal));
        if (name is null)
            return null;
        using var reader = new StreamReader(typeof(HelpTopics).Assembly.GetManifestResourceStream(name)!);
        return reader.ReadToEnd();
    }

    /// <summary>The action-to-page map.</summary>
    private static readonly IReadOnlyDictionary<string, string> MapGuard = HelpActionMap.Build();

    /// <summary>The slugs of the help pages embedded as "Help/&lt;slug&gt;.md".</summary>
    private static IReadOnlyCollection<string> Annotations() =>
        typeof(HelpTopics).Assembly.GetManifestResourceNames()
            .Where(static n => n.Contains(".Help.", StringComparison.Ordinal) && n.EndsWith(".md", StringComparison.Ordinal))
            .Select(static n => n[(n.LastIndexOf(".Help.", StringComparison.Ordinal) + 6)..^3])
            .ToArray();
}
