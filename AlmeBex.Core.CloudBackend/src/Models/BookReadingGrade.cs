using AlmeBex.Core.CloudBackend.Data;

namespace AlmeBex.Core.CloudBackend.Models;

/// <summary>
/// Per-user reading-level classification for a <see cref="Book"/>.
///
/// Keyed by the user who graded it — NOT by family. Each user carries their own
/// level, so two users with the same child can hold different levels without a
/// shared timeline (migrations V0.0.61 + V0.0.62). <see cref="Book"/> is
/// content-level (library-fixed across families), so its <c>ReadingGrade</c> /
/// <c>HskBand</c> / <c>Complexity</c> are legacy columns that are no longer
/// read or written by any query, and are dropped in B.1d.
///
/// <para><b>Cross-field invariant.</b> <c>HskBand</c> ⊂ {1..7, S, null}.
/// <c>Complexity</c> ⊂ {a..e, u, null}, orthogonal to the band.
/// <c>ReadingGrade</c> is integer R0 in [0..999] (SLC-calibrated). The
/// snapshot columns on <c>book_spans</c> copy these fields verbatim at
/// span creation time.</para>
/// </summary>
public class BookReadingGrade
{
    /// <summary>
    /// BookId and UserId together identify a grade. There is no family column, so a grade follows
    /// the user and not family membership. A null ReadingGrade means this user has no grade yet.
    /// </summary>
    public Guid BookId { get; set; }
    /// <summary>
    /// The user the grade belongs to. GradedBy is recorded separately, so the acting grader is not
    /// assumed to be this user and stays null until the first grading.
    /// </summary>
    public Guid UserId { get; set; }

    /// <summary>R0 SLC-calibrated reading grade. Null = no grade yet for this user.</summary>
    public int? ReadingGrade { get; set; }

    /// <summary>HSK 3.0 band ('1'–'7', 'S', or null) per
    /// <see cref="HskBandStamper.StampBooksAsync"/>. Drives the method picker
    /// and bucket dropdown.</summary>
    public string? HskBand { get; set; }

    /// <summary>HSK 3.0 complexity dimension ('a'–'e', 'u', or null),
    /// orthogonal to <see cref="HskBand"/>.</summary>
    public string? Complexity { get; set; }

    /// <summary>Per-lane scale id. Closed-enum string: 'R0' is the only
    /// non-deprecated activation; 'PRACTICAL_STRAND' is deprecated
    /// post-migration (migration scaffolding deleted).</summary>
    public string ScaleId { get; set; } = HskBandClassifier.ScaleIdHskBand;

    /// <summary>Syllabus id from the HSK 3.0 / SBC taxonomy (e.g. 'hsk30',
    /// 'sbc'). Free-form per the SyllabusRegistry JSON contract; today the
    /// only first-party value is 'hsk30'.</summary>
    public string Syllabus { get; set; } = HskBandClassifier.SyllabusHsk30;

    /// <summary>When the grade was last computed/stamped.</summary>
    public DateTimeOffset GradedAt { get; set; }

    /// <summary>User id of the actor who performed the most recent grading
    /// action; null when the row has never been graded.</summary>
    public Guid? GradedBy { get; set; }
}

/// <summary>The scale and syllabus ids an HSK band grade is stamped with.</summary>
public static class HskBandClassifier
{
    /// <summary>The id <see cref="AlmeBex.Core.Grading.HskReadingLevelScale"/> reports.</summary>
    public const string ScaleIdHskBand = "hsk3";
    public const string SyllabusHsk30 = "hsk30";
}
