// 文件路径: AlmeBex.App.Avalonia\AlmeBex.Core\Recall\RecallOutcome.cs

namespace AlmeBex.Core.Recall;

/// <summary>One answered question. <see cref="Direction"/> is null when it was not recorded.</summary>
public sealed record RecallOutcome(
    string Prompt,
    string CorrectAnswer,
    string ChosenAnswer,
    RecallDirection? Direction = null)
{
    /// <summary>
    /// Ordinal string equality: any difference in case or whitespace counts as wrong.
    /// </summary>
    public bool IsCorrect => ChosenAnswer == CorrectAnswer;
}
