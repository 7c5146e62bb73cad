/*
 * Lists what a word list may suggest: nothing, practise or test.
 */
namespace AlmeBex.Core.Games;

public enum WordListSuggestionKind
{
    None,
    Practise,
    Test,
}
