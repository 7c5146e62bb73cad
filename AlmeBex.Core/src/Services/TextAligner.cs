/*
 * Aligns said units against reference units with a global alignment. It fills a score table in
 * which a match earns 2 and a mismatch or gap costs 1, then walks back from the bottom-right cell
 * and emits one entry per step. Finally it reverses the entries into reading order. On ties the
 * walk prefers the diagonal, then a missed reference unit, then an inserted said unit.
 */
using AlmeBex.Core.Models;

namespace AlmeBex.Core.Services;

public static class TextAligner
{
    private const int MatchScore = 2;
    private const int MismatchScore = -1;
    private const int GapScore = -1;

    /// <summary>
    /// Global alignment of the said units against the reference units. Each reference unit comes
    /// out once, as a Match, a Substituted or a Missed entry; each extra said unit as Inserted.
    /// </summary>
    public static IReadOnlyList<CharAlignment> Align(IReadOnlyList<string> reference, IReadOnlyList<string> said)
    {
        int n = reference.Count, m = said.Count;
        var score = new int[n + 1, m + 1];
        // The border rows charge one gap per skipped unit, so an empty said list yields all Missed
        // entries.
        for (var i = 1; i <= n; i++) score[i, 0] = i * GapScore;
        for (var j = 1; j <= m; j++) score[0, j] = j * GapScore;
        for (var i = 1; i <= n; i++)
            for (var j = 1; j <= m; j++)
            {
                var diagonal = score[i - 1, j - 1]
                    + (reference[i - 1] == said[j - 1] ? MatchScore : MismatchScore);
                score[i, j] = Math.Max(diagonal,
                    Math.Max(score[i - 1, j] + GapScore, score[i, j - 1] + GapScore));
            }

        var result = new List<CharAlignment>(Math.Max(n, m));
        // Example: reference a,b and said a,c,b score 3 through match a, insert c, match b,
        // beating 0 for a, c-for-b, insert b. The walk back emits b, c, a, and reversing gives a,
        // c, b.
        for (int i = n, j = m; i > 0 || j > 0;)
        {
            if (i > 0 && j > 0 && score[i, j] == score[i - 1, j - 1]
                + (reference[i - 1] == said[j - 1] ? MatchScore : MismatchScore))
            {
                var kind = reference[i - 1] == said[j - 1] ? AlignmentType.Match : AlignmentType.Substituted;
                result.Add(new CharAlignment(kind, reference[i - 1], said[j - 1], i - 1));
                i--;
                j--;
            }
            else if (i > 0 && score[i, j] == score[i - 1, j] + GapScore)
            {
                result.Add(new CharAlignment(AlignmentType.Missed, reference[i - 1], null, i - 1));
                i--;
            }
            else
            {
                // Reached only with j > 0, because on column zero the Missed test always holds. An
                // index of -1 marks no reference position.
                result.Add(new CharAlignment(AlignmentType.Inserted, null, said[j - 1], -1));
                j--;
            }
        }
        result.Reverse();
        return result;
    }
}
