namespace AlmeBex.Core.Comprehension;

/// <summary>One multiple-choice question.</summary>
public sealed record ComprehensionItem
{
    /// <summary>Position of this question within its pack.</summary>
    public required int QuestionIndex { get; init; }

    /// <summary>The question text.</summary>
    public required string Prompt { get; init; }

    /// <summary>The candidate answers.</summary>
    public required IReadOnlyList<string> Options { get; init; }

    /// <summary>Index of the right answer in <see cref="Options"/>.</summary>
    public required int CorrectIndex { get; init; }

    /// <summary>What the learner chose, or null before an answer.</summary>
    public int? SelectedIndex { get; init; }

    /// <summary>The judging standard, carried through so a request never loses it.</summary>
    public ComprehensionSkill Skill { get; init; }

    /// <summary>Multiple choice, or a question answered in the learner's own words.</summary>
    public ComprehensionKind Kind { get; init; }

    /// <summary>The learner's written answer to a written question.</summary>
    public string? Answer { get; init; }

    /// <summary>The written answers that count as right.</summary>
    public IReadOnlyList<string> ValidAnswers { get; init; } = [];

    /// <summary>A model answer shown to the marker, when there is one.</summary>
    public string? SuggestedAnswer { get; init; }

    public ChoiceOutcome ChoiceOutcome =>
        !IsAnswered ? ChoiceOutcome.Unanswered : IsCorrect ? ChoiceOutcome.Correct : ChoiceOutcome.Wrong;

    /// <summary>True when <paramref name="index"/> is a chosen option other than the right one.</summary>
    public bool IsWrongChoice(int? index) => index is >= 0 && index != CorrectIndex;

    /// <summary>
    /// A negative SelectedIndex counts as unanswered, so it is never correct.
    /// </summary>
    public bool IsCorrect => IsAnswered && SelectedIndex == CorrectIndex;

    public bool IsAnswered => SelectedIndex is { } selected && selected >= 0;

    /// <summary>
    /// Nothing checks CorrectIndex at init, so an index outside Options throws here.
    /// </summary>
    public string CorrectOption => Options[CorrectIndex];

    /// <summary>
    /// An answered index beyond Options throws here instead of returning null.
    /// </summary>
    public string? SelectedOption => IsAnswered ? Options[SelectedIndex!.Value] : null;
}

public enum ComprehensionKind
{
    MultipleChoice,
    Written,
}

public enum ChoiceOutcome
{
    Unanswered,
    Correct,
    Wrong,
}
