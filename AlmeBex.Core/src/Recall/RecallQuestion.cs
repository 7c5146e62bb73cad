// 文件路径: AlmeBex.App.Avalonia\AlmeBex.Core\Recall\RecallQuestion.cs

using System.Runtime.CompilerServices;
using AlmeBex.Core.Models;

namespace AlmeBex.Core.Recall;

/// <summary>
/// CorrectAnswer uses Single, so it throws unless exactly one option is marked correct.
/// </summary>
public sealed record RecallQuestion(
    string Prompt,
    string PromptPinyin,
    RecallDirection Direction,
    IReadOnlyList<RecallOption> Options)
{
    /// <summary>The text of the option marked correct.</summary>
    public string CorrectAnswer => Options.Single(o => o.IsCorrect).Text;
}
