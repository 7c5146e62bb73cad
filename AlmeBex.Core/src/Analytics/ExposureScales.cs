/*
 * Holds four fixed, ordered exposure scales, each option pairing a value with the catalog key of
 * its label. Each list is built once in a static field and handed out through a read-only
 * property, so every caller gets the same list instance.
 */
namespace AlmeBex.Core.Analytics;

/// <summary>Fixed exposure-scale option orderings — profile-scoped preferences referenced by value, not by a Settings row (design.md §3.5.4).</summary>
public static class ExposureScales
{
    /// <summary>One option of a fixed exposure scale (design.md §3.5.4); <see cref="LabelKey"/> is the option's catalog key.</summary>
    public sealed record ScaleOption(
        string Value,
        string LabelKey);

    /// <summary>
    /// The home scale has five options; "notApplicable" comes after the four graded answers.
    /// </summary>
    private static readonly IReadOnlyList<ScaleOption> s_homeChinese =
    [
        new(Value: "all", LabelKey: "settings.exposure.home.all"),
        new(Value: "sometimes", LabelKey: "settings.exposure.home.sometimes"),
        new(Value: "rarely", LabelKey: "settings.exposure.home.rarely"),
        new(Value: "none", LabelKey: "settings.exposure.home.none"),
        new(Value: "notApplicable", LabelKey: "settings.exposure.home.notApplicable"),
    ];

    /// <summary>
    /// Values keep their exact spelling, including lowercase "someways" and "notmany"; since
    /// profiles refer to options by value, renaming one changes which option a saved value names.
    /// </summary>
    private static readonly IReadOnlyList<ScaleOption> s_outsideChinese =
    [
        new(Value: "oftenWays", LabelKey: "settings.exposure.outside.oftenWays"),
        new(Value: "manyWays", LabelKey: "settings.exposure.outside.manyWays"),
        new(Value: "someways", LabelKey: "settings.exposure.outside.someways"),
        new(Value: "few", LabelKey: "settings.exposure.outside.few"),
        new(Value: "notmany", LabelKey: "settings.exposure.outside.notmany"),
        new(Value: "hardlyNotice", LabelKey: "settings.exposure.outside.hardlyNotice"),
    ];

    /// <summary>
    /// The leisure and media scales each have three options.
    /// </summary>
    private static readonly IReadOnlyList<ScaleOption> s_leisureReadingChinese =
    [
        new(Value: "plenty", LabelKey: "settings.exposure.leisure.plenty"),
        new(Value: "anEncounter", LabelKey: "settings.exposure.leisure.anEncounter"),
        new(Value: "major", LabelKey: "settings.exposure.leisure.major"),
    ];

    private static readonly IReadOnlyList<ScaleOption> s_mediaChinese =
    [
        new(Value: "manyDetails", LabelKey: "settings.exposure.media.manyDetails"),
        new(Value: "toSomeExtent", LabelKey: "settings.exposure.media.toSomeExtent"),
        new(Value: "littleDetail", LabelKey: "settings.exposure.media.littleDetail"),
    ];

    /// <summary>
    /// Returns the shared static list rather than a copy; the property type exposes no way to
    /// modify it.
    /// </summary>
    public static IReadOnlyList<ScaleOption> HomeChinese => s_homeChinese;

    public static IReadOnlyList<ScaleOption> OutsideChinese => s_outsideChinese;

    public static IReadOnlyList<ScaleOption> LeisureReadingChinese => s_leisureReadingChinese;

    public static IReadOnlyList<ScaleOption> MediaChinese => s_mediaChinese;
}
