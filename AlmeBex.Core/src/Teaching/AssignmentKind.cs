namespace AlmeBex.Core.Teaching;

/// <summary>The activity an assignment sets.</summary>
public enum AssignmentKind
{
    EchoReading,
    WordListPractice,
    WordListTest,
    SpellingSay,
    SpellingWrite,
    SpellingTest,
    AudienceIdea,
}
