// 文件路径: AlmeBex.App.Avalonia\AlmeBex.Core\Recall\RecallOption.cs

namespace AlmeBex.Core.Recall;

/// <summary>
/// One multiple-choice option. <see cref="IsCorrect"/> is true on exactly one option per question.
/// </summary>
public sealed record RecallOption(string Text, bool IsCorrect);
