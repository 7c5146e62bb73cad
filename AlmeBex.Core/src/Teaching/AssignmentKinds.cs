namespace AlmeBex.Core.Teaching;

/// <summary>How the assignment sheet names and groups the kinds.</summary>
public static class AssignmentKinds
{
    /// <summary>The practice name shown for <paramref name="kind"/>.</summary>
    public static string DisplayName(AssignmentKind kind) => kind switch
    {
        AssignmentKind.EchoReading => "Read aloud",
        AssignmentKind.WordListPractice => "Practise a word list",
        AssignmentKind.WordListTest => "Word list test",
        AssignmentKind.SpellingSay => "Say the spellings",
        AssignmentKind.SpellingWrite => "Write the spellings",
        AssignmentKind.SpellingTest => "Spelling test",
        AssignmentKind.AudienceIdea => "Little sentences",
        _ => kind.ToString(),
    };

    /// <summary>Little-sentences work is written from a prompt, not from a book.</summary>
    public static bool IsLittleSentences(AssignmentKind kind) => kind == AssignmentKind.AudienceIdea;
}

/// <summary>The ranges the assignment sheet accepts.</summary>
public static class AssignmentSpans
{
    public const double MinScore = 0;
    public const double MaxScore = 100;
    public const double MinTimes = 1;
    public const double MaxTimes = 99;
}
