using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

namespace AlmeBex.Core.Teaching;

/// <summary>The assignment type strings as stored on disk.</summary>
public static class AssignmentWire
{
    // read and echo_read share one result object; echo_read has stored rows and stays decodable.
    private const string ReadingType = "read";
    private const string LegacyEchoReadingType = "echo_read";
    /// <summary>
    /// These strings are stored on disk, so renaming one leaves rows already written with the old
    /// value undecodable.
    /// </summary>
    private const string WordListPracticeType = "word_list_practice";
    private const string WordListTestType = "word_list_test";
    private const string SpellingWriteType = "spelling_write";
    private const string SpellingSayType = "spelling_say_repeat";
    private const string SpellingTestType = "spelling_test";

    /// <summary>
    /// A kind the receiving build does not know degrades to this pathway, so an assignment
    /// remains answerable on old builds.
    /// </summary>
    private const string FreeTextPromptType = "free_text";
    /// <summary>
    /// Also stored values. A build that does not know a kind falls back to free_text, so a newly
    /// added string still reaches older builds as an answerable prompt.
    /// </summary>
    private const string CompositionWriteType = "composition_write";
    private const string OralPracticeType = "oral_practice";

    /// <summary>
    /// The kinds a teacher can assign.
    /// </summary>
    public static IReadOnlyList<AssignmentKind> Assignable { get; } =
        [AssignmentKind.EchoReading, AssignmentKind.WordListPractice, AssignmentKind.WordListTest,
            AssignmentKind.SpellingWrite, AssignmentKind.SpellingSay, AssignmentKind.SpellingTest,
            AssignmentKind.AudienceIdea];
}

/// <summary>
/// The facts the student's record holds about one assignment.
/// </summary>
public readonly record struct AssignmentSnapshot(
    AssignmentKind Kind,
    int TimesDone,
    int TargetCount,
    double? BestScore,
    double? TargetScorePct,
    bool StopEarly,
    bool IsComplete,
    bool CompletedManually,
    DateOnly? DueOn,
    bool Cancelled,
    string TypeLabel = "",
    string? BookTitle = null);
