/*
 * Lists the two word-list activities: dictation and cloze.
 */
namespace AlmeBex.Core.Games;

public enum WordListActivityKind
{
    Dictation,
    Cloze,
}
