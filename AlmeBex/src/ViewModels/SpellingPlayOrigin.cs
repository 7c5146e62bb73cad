namespace AlmeBex.ViewModels;

/// <summary>Which screen started a spelling game.</summary>
public enum SpellingPlayOrigin
{
    Spelling,
    WordList,
}
