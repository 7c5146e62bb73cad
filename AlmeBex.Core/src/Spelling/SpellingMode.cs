namespace AlmeBex.Core.Spelling;

/// <summary>The three ways a spelling list is practised.</summary>
public enum SpellingMode
{
    SayRepeat,
    Write,
    Test,
}
