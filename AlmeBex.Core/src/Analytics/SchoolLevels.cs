using System.Collections.Generic;

namespace AlmeBex.Core.Analytics;

/// <summary>
/// The closed set of DE school levels (Klasse 1–13 + Sek II notations Q1/Q2),
/// in ascending order.
///
/// Stored values are the lowercase codes (<c>"kl_1"</c> … <c>"kl_13"</c>, <c>"q1"</c>,
/// <c>"q2"</c>) in <see cref="Settings.KeySchoolLevel"/>; display strings are NOT
/// — the UI renders a level by its i18n key, translated by umgang
/// <c>fenster.k5_6_1.nachspuren.{label}</c>. A future country adapter and locale can relabel
/// the levels without touching stored data. Already-stored legacy labels ("Klasse 4", "Q1")
/// are converted once by <c>ActivityStore.MigrateSchoolLevelToKeys</c> (schema v4). v1.4
/// shipped the 13-item set; v1.5 append-only extends it with Q1/Q2.
/// The closed set is both the source of truth and the
/// default list; the user may narrow their own family's list at setup
/// (<see cref="ActivityStore.UpdateSupportedSchoolLevels"/>).
/// </summary>
public static class SchoolLevels
{
    /// <summary>
    /// One level the UI may offer and the engine will accept.
    /// <see cref="NormalizedYear"/> is a stable key for sorting and grouping (Q1/Q2 sort
    /// after Klasse 13); <see cref="Notation"/> is a language-neutral tag — never prose — for
    /// editorial material (<c>schoolLevel:Q1</c>).
    /// </summary>
    public sealed record SchoolLevelOption(
        string Code,
        string LabelKey,
        int NormalizedYear,
        string Notation);

    /// <summary>
    /// All returns this list as it stands, so the ascending order rests only on the order of these
    /// entries. NormalizedYear 14 and 15 put Q1 and Q2 after kl_13. Code is the stored value, so
    /// renaming one would leave stored settings matching no entry. A new level goes at the end with
    /// the next NormalizedYear. Code and LabelKey are the same in every entry.
    /// </summary>
    private static readonly IReadOnlyList<SchoolLevelOption> levels =
    [
        new SchoolLevelOption("kl_1", "kl_1", 1, "1"),
        new SchoolLevelOption("kl_2", "kl_2", 2, "2"),
        new SchoolLevelOption("kl_3", "kl_3", 3, "3"),
        new SchoolLevelOption("kl_4", "kl_4", 4, "4"),
        new SchoolLevelOption("kl_5", "kl_5", 5, "5"),
        new SchoolLevelOption("kl_6", "kl_6", 6, "6"),
        new SchoolLevelOption("kl_7", "kl_7", 7, "7"),
        new SchoolLevelOption("kl_8", "kl_8", 8, "8"),
        new SchoolLevelOption("kl_9", "kl_9", 9, "9"),
        new SchoolLevelOption("kl_10", "kl_10", 10, "10"),
        new SchoolLevelOption("kl_11", "kl_11", 11, "11"),
        new SchoolLevelOption("kl_12", "kl_12", 12, "12"),
        new SchoolLevelOption("kl_13", "kl_13", 13, "13"),
        new SchoolLevelOption("q1", "q1", 14, "Q1"),
        new SchoolLevelOption("q2", "q2", 15, "Q2"),
    ];

    /// <summary>The full ascending DE list (<c>Klasse 1</c> … <c>Klasse 13</c>, <c>Q1</c>, <c>Q2</c>).</summary>
    public static IReadOnlyList<SchoolLevelOption> All => levels;
}
