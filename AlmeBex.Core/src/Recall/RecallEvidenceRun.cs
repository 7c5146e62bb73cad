// 文件路径: AlmeBex.App.Avalonia\AlmeBex.Core\Listening\RecallEvidenceRun.cs

using AlmeBex.Core.Recall;

namespace AlmeBex.Core.Recall;

/// <summary>
/// One RUN — the evidence row of a Listening recall run. Field order is wire order.
/// </summary>
public sealed record RecallEvidenceRun(
    System.DateTimeOffset                At,
    string                               Language,
    System.Collections.Generic.IReadOnlyList<RecallOutcome> Answers,
    bool                                 Completed = true);
