/*
 * Collects the ink ids of all script files from submissions whose ink source starts ordinally with
 * the sheet prefix; null sources are skipped and duplicate ids collapse.
 */
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Spelling;

public static class SpellingSheetSubmissions
{
    public static IReadOnlySet<string> SheetBackedInkIds(
        IEnumerable<SpellingSubmission> submissions) =>
        new HashSet<string>(
            from submission in submissions
            where submission.InkSource?.StartsWith(InkSourceKind.SheetPrefix, StringComparison.Ordinal) == true
            from file in submission.ScriptFiles
            select file.InkId);
}
