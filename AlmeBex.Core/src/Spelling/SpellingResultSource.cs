/*
 * Names six sources a spelling result can come from, practice through dictation.
 */
namespace AlmeBex.Core.Spelling;

public enum SpellingResultSource
{
    Practice,
    ListTest,
    SectionTest,
    BookTest,
    RandomTest,
    Dictated,
}
