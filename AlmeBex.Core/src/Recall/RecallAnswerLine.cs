// 文件路径: AlmeBex.App.Avalonia\AlmeBex.Core\Listening\RecallAnswerLine.cs

using AlmeBex.Core.Recall;
using AlmeBex.Core.Recording;

namespace AlmeBex.Core.Recall;

/// <summary>
/// One answer of a run as column values.
/// </summary>
public sealed record RecallAnswerLine(
    string Prompt,
    bool   IsCorrect,
    string CorrectAnswer,
    string ChosenAnswer,
    RecallDirection? Direction);
