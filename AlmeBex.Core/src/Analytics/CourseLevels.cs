namespace AlmeBex.Core.Analytics;

/// <summary>The selectable profile course levels (design.md §3.5.3) — <see cref="All"/>' code order drives the settings picker and the statistics-filter menu.</summary>
public static class CourseLevels
{
    /// <summary>Display grouping for a course level (design.md §3.5.3) — each group shows a header above its levels.</summary>
    public enum CourseGroup
    {
        MoeSingapore,
        International,
        General,
        Other,
    }

    /// <summary>One selectable profile course level (design.md §3.5.3); <see cref="LabelKey"/> is the short label's catalog key.</summary>
    public sealed record CourseLevelOption(
        string Code,
        string LabelKey,
        CourseGroup Group);

    /// <summary>
    /// List order is the on-screen order of the settings picker and the statistics filter, and each
    /// group's levels sit together under its header. A new level shows where it is inserted here,
    /// so keep it beside its group.
    /// </summary>
    private static readonly IReadOnlyList<CourseLevelOption> s_options =
    [
        new("PSLE", "courseLevel.psle", CourseGroup.MoeSingapore),
        new("O-Level", "courseLevel.oLevel", CourseGroup.MoeSingapore),
        new("N-Level", "courseLevel.nLevel", CourseGroup.MoeSingapore),
        new("A-Level", "courseLevel.aLevel", CourseGroup.MoeSingapore),
        new("IB-DP", "courseLevel.ibDp", CourseGroup.International),
        new("UEB", "courseLevel.ueb", CourseGroup.International),
        new("Self-study", "courseLevel.selfStudy", CourseGroup.General),
        new("Other", "courseLevel.other", CourseGroup.Other),
    ];

    public static IReadOnlyList<CourseLevelOption> All => s_options;
}
