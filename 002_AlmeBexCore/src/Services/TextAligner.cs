using AlmeBex.Core.Models;

namespace AlmeBex.Core.Services;

public static class TextAligner
{
    /// <summary>
    /// One match (+2) offsets two gaps or mismatches (-1 each).
    /// </summary>
    private const int MatchScore = 2;
    private const int MismatchScore = -1;
    private const int GapScore = -1;
}
