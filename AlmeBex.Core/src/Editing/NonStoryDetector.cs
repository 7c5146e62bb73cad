using System.Text.RegularExpressions;

namespace AlmeBex.Core.Editing;

/// <summary>
/// Detection policy switches. Off-switches must leave behaviour exactly as the
/// presets they derive from, so a caller can present controls for the
/// foreword rules without forking the detector.
/// </summary>
public sealed record NonStoryDetectorOptions(
    bool TreatFirstPageAsCover = true,
    bool InferPagesAfterBackMatter = true,
    double BackMatterSearchFrom = 0.5)
{
    /// <summary>The full policy: first-page cover, then the back matter and what follows it.</summary>
    public static NonStoryDetectorOptions Default { get; } = new();

    /// <summary>Name detection's policy: markers and the first-page cover only; the foreword rules are story-presentation policy.</summary>
    public static NonStoryDetectorOptions MarkersOnly { get; } =
        new(InferPagesAfterBackMatter: false);
}

/// <summary>
/// Pure page-text scanning for prefatory/tail pages: printed Chinese markers,
/// the first-page cover fallback, back-matter inference, and the forewords that
/// run on into the story. No IO lives here, so every caller can share the
/// same behavior while keeping its own storage and UI policy.
/// </summary>
public static class NonStoryPageDetector
{
    /// <summary>
    /// 「出版權頁」 at word boundaries, in the traditional 權 and in the
    /// simplified 权 that some producers hand-typed into it.
    /// </summary>
    private static readonly Regex CopyrightHeadingVariant = new(
        @"(?<![\p{L}\p{N}])出[ \t]*版[ \t]*(權|权)[ \t]*頁(?![\p{L}\p{N}])",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
}

/// <summary>One printed marker that identifies a page's role.</summary>
public sealed record NonStoryMarker(NonStoryEvidence Evidence, string Text, bool HeadingOnly = false);

/// <summary>
/// The marker strings every previous implementation shipped, kept verbatim.
/// Do NOT "normalise" 版權/版权 or drop 內容提要/内容提要: EPUBs on disk were
/// classified under them, the spellings are genuinely mixed in real OPFs, and
/// DocumentNonStoryDetectorTests.Markers_ArePreservedVerbatim pins them.
/// </summary>
public static class NonStoryMarkers
{
    private static readonly IReadOnlyList<NonStoryMarker> chinese =
    [
        new(NonStoryEvidence.Copyright, "版權頁"),
        new(NonStoryEvidence.Copyright, "版权頁"),
        new(NonStoryEvidence.Copyright, "出版权页"),
        new(NonStoryEvidence.Copyright, "出版權頁"),
        new(NonStoryEvidence.Advertisement, "作品相關", HeadingOnly: true),
        new(NonStoryEvidence.Advertisement, "广告", HeadingOnly: true),
        new(NonStoryEvidence.Advertisement, "廣告", HeadingOnly: true),
        new(NonStoryEvidence.Advertisement, "简介", HeadingOnly: true),
        new(NonStoryEvidence.Advertisement, "簡介", HeadingOnly: true),
        new(NonStoryEvidence.Synopsis, "内容提要"),
        new(NonStoryEvidence.Synopsis, "內容提要"),
    ];

    /// <summary>The Chinese marker table.</summary>
    public static IReadOnlyList<NonStoryMarker> Chinese { get; } = chinese;
}
