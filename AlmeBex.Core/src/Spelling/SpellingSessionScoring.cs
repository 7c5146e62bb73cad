namespace AlmeBex.Core.Spelling;

public static class SpellingSessionScoring
{
    /// <summary>The order the modes are practised and reported in.</summary>
    public static readonly IReadOnlyList<SpellingMode> ModeOrder =
        [SpellingMode.SayRepeat, SpellingMode.Write, SpellingMode.Test];
}
