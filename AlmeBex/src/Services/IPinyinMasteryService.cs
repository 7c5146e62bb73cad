namespace AlmeBex.Services;

/// <summary>Which words the reader has mastered the pinyin of, so pinyin can fade over them.</summary>
public interface IPinyinMasteryService
{
    /// <summary>The mastered words; null until known.</summary>
    IReadOnlySet<string>? MasteredWordSet { get; }

    /// <summary>Carries the fade choice of a finished session over to the mastery record.</summary>
    void SyncFadeFrom(PinyinVisibility mode);
}
