/*
 * Names the two kinds of reading mistake: missed and misread.
 */
namespace AlmeBex.Core.Services;

public enum ReadingMistakeKind
{
    Missed,
    Misread,
}
