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
